/*
 * Reports the version number of the assembly that holds this object's runtime type.
 */
using System.Reflection;
using System.Runtime.CompilerServices;


namespace DrasaRix.Services
{
    public class AppVersion
    {
        public string GetAssemblyVersion()
        {
            return GetType().Assembly.GetName().Version.ToString();
        }
    }
}
