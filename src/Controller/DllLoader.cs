using System;
using System.IO;
using System.Reflection;

namespace Assembler.Controller
{
    class DllLoader : BaseController
    {
        /// <summary>
        /// Looks only next to the entry assembly, so the add-in location does not depend on the
        /// working directory; every failure is reported and gives null, so callers must handle a
        /// missing add-in.
        /// </summary>
        private object LoadObject(Type classtype, string className, string namespaceName, string fileName)
        {
            object obj = null;
            string path = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\" + fileName;
            if (File.Exists(path))
            {
                try
                {
                    Assembly assembly = Assembly.LoadFile(Path.GetFullPath(path));
                    if (assembly != null)
                    {
                        Type type = assembly.GetType(namespaceName + "." + className);
                        if (type != null)
                        {
                            if (classtype.IsAssignableFrom(type))
                            {
                                try
                                {
                                    // The type needs a public parameterless constructor; a
                                    // throwing constructor is reported with the full exception
                                    // text.
                                    obj = Activator.CreateInstance(type);
                                }
                                catch (Exception ex)
                                {
                                    ReportError("Error - Fallo " + fileName + ": \n" + ex.ToString());
                                }
                            }
                            else
                            {
                                ReportError("Error - La clase " + namespaceName + "." + className + " dentro " + fileName + " no implementa la interfaz adecuada.");
                            }
                        }
                        else
                        {
                            ReportError("Error - " + fileName + " no contiene el namespace y clase " + namespaceName + "." + className + ".");
                        }
                    }
                }
                catch (Exception)
                {
                    ReportError("Error - " + fileName + " no es un assembly.");
                }
            }
            else
            {
                ReportError("Aviso - " + fileName + " no está disponible.");
            }
            return obj;
        }
        internal Assembler.Interfaces.IIO LoadIO()
        {
            Assembler.Interfaces.IIO result = null;
            // The add-in must expose the class AssemblerDll.IO in IO.dll; null means the IO
            // features are unavailable.
            object result2 = LoadObject(typeof(Assembler.Interfaces.IIO), "IO", "AssemblerDll", "IO.dll");
            if (result2 != null)
            {
                try
                {
                    result = result2 as Assembler.Interfaces.IIO;
                }
                catch (Exception)
                {
                }
            }
            return result;
        }
        internal Assembler.Interfaces.ICodeWriter LoadCodeWriter()
        {
            Assembler.Interfaces.ICodeWriter result = null;
            // The add-in must expose AssemblerDll.CodeWriter in CodeWriter.dll.
            object result2 = LoadObject(typeof(Assembler.Interfaces.ICodeWriter), "CodeWriter", "AssemblerDll", "CodeWriter.dll");
            if (result2 != null)
            {
                try
                {
                    result = result2 as Assembler.Interfaces.ICodeWriter;
                }
                catch (Exception)
                {
                }
            }
            return result;
        }
    }
}
