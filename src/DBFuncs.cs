/*
 * Declares two plain value-type records with only public string fields and no methods or checks.
 */
namespace DBFuncs
{
    public struct Alumno
    {
        public string id;
        public string name;
        /// <summary>
        /// Age is held as a string, so any text is accepted and no numeric range is enforced.
        /// </summary>
        public string age;
        public string gender;
        public string postalCode;
        public string picture;
        public string serialNumber;
    }

    public struct Instructor
    {
        public string id;
        public string name;
        public string picture;
        public string serialNumber;
    }
}
