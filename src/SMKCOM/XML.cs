using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Xsl;

//Funciones de lectura y transformación de XML.

namespace SMKCOM
{
    public static class XML
    {
        //Texto del primer elemento con ese nombre, "" si no existe
        public static string getElement(string xml, string name)
        {
            string[] elements = getAllElements(xml, name);
            return elements.Length > 0 ? elements[0] : "";
        }

        //Textos de todos los elementos con ese nombre, en el orden del documento
        public static string[] getAllElements(string xml, string name)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            List<string> elements = new List<string>();
            foreach (XmlNode node in doc.GetElementsByTagName(name))
            {
                elements.Add(node.InnerText);
            }
            return elements.ToArray();
        }

        //Transforma el xml con la hoja de estilos xslPath y lo devuelve como texto en esa codificación
        public static string buildSOAPMessage(string xml, string xslPath, string encoding)
        {
            XslCompiledTransform xsl = new XslCompiledTransform();
            xsl.Load(xslPath);
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            XmlWriterSettings settings = xsl.OutputSettings.Clone();
            settings.Encoding = Encoding.GetEncoding(encoding);
            using (MemoryStream ms = new MemoryStream())
            {
                using (XmlWriter writer = XmlWriter.Create(ms, settings))
                {
                    xsl.Transform(doc, writer);
                }
                ms.Position = 0;
                return new StreamReader(ms, settings.Encoding).ReadToEnd();
            }
        }
    }
}
