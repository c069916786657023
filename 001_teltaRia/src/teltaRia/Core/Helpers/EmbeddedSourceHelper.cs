/*
 * Reads text files embedded as manifest resources in the assembly that contains AppVALVIVIO. It
 * loads that assembly by its simple name and returns the whole text of the resource
 * "{assembly}.Resx.{fileName}.txt".
 */
using System;
using System.IO;
using System.Reflection;

namespace teltaRia.Core.Helpers
{
    public class EmbeddedSourceHelper
    {
        #region methods

        static Assembly GetAssembly(out string assemblystring)
        {
            // AssemblyQualifiedName has the form "Type, AssemblyName, Version=..., ...". Element 1
            // of the comma split, trimmed, is therefore the simple assembly name, which also
            // serves as the resource name prefix.
            assemblystring = typeof(AppVALVIVIO).AssemblyQualifiedName.Split(',')[1].Trim();
            return Assembly.Load(new AssemblyName(assemblystring));
        }
        public static string GetStringFile(string fileName)
        {
            string ret = string.Empty;
            string assembly = string.Empty;
            // For an assembly named Asm and fileName "Help", the resource name is
            // "Asm.Resx.Help.txt". A name with no matching resource gives a null stream, which
            // StreamReader rejects with an exception.
            using (Stream stream = GetAssembly(out assembly).GetManifestResourceStream(string.Format("{0}.{1}", assembly, "Resx." + fileName + ".txt")))
            using (StreamReader reader = new StreamReader(stream))
            {
                ret = reader.ReadToEnd();
            }
            return ret;
        }



        #endregion
    }
}
