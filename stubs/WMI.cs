//STAND-IN: SMKCOM.WMI consulta el hardware por WMI en Windows, que esta máquina no tiene.
//Esta sustitución devuelve el identificador propio de la máquina (systemd machine-id).
using System.IO;

namespace SMKCOM
{
    public class WMI
    {
        public string getHWID()
        {
            return File.ReadAllText("/etc/machine-id").Trim();
        }
    }
}
