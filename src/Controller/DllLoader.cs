/*
 * Loads an optional plug-in assembly from the folder of the running executable and creates an
 * object of a named class inside it, typed as one of two interfaces. LoadIO and LoadCodeWriter
 * each name a file, a class in the AssemblerDll namespace and the interface that class must
 * implement. LoadObject does the work and reports each failure through ReportError. Callers
 * therefore get null, not an exception, when a plug-in is missing or unusable.
 */
using System;
using System.IO;
using System.Reflection;

namespace Assembler.Controller
{
    class DllLoader : BaseController
    {
        /// <summary>
        /// Each failed check has its own message. A missing file is reported as a notice, a file
        /// that fails to load as not an assembly, and a missing or unsuitable type as such. A
        /// constructor failure is reported with the full exception text.
        /// </summary>
        private object LoadObject(Type classtype, string className, string namespaceName, string fileName)
        {
            object obj = null;
            string path = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\" + fileName;
            if (File.Exists(path))
            {
                try
                {
                    // LoadFile requires an absolute path, hence GetFullPath.
                    Assembly assembly = Assembly.LoadFile(Path.GetFullPath(path));
                    if (assembly != null)
                    {
                        Type type = assembly.GetType(namespaceName + "." + className);
                        if (type != null)
                        {
                            // Checked before creating the instance, so a wrong class is never
                            // constructed and the as-casts in the Load methods cannot yield null
                            // for a created object.
                            if (classtype.IsAssignableFrom(type))
                            {
                                try
                                {
                                    // Needs a public parameterless constructor.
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
            return LoadObject(typeof(Assembler.Interfaces.IIO), "IO", "AssemblerDll", "IO.dll") as Assembler.Interfaces.IIO;
        }
        internal Assembler.Interfaces.ICodeWriter LoadCodeWriter()
        {
            return LoadObject(typeof(Assembler.Interfaces.ICodeWriter), "CodeWriter", "AssemblerDll", "CodeWriter.dll") as Assembler.Interfaces.ICodeWriter;
        }
    }
}
