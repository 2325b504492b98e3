/*
 * Builds, loads and calls a proxy assembly once per process, then forwards four parameterless
 * calls to one instance of a type inside it by reflection. The static constructor decides whether
 * the proxy DLL beside this assembly must be rebuilt. If so, it fills a template from the host
 * application's folder with the class name, file name and version, and compiles it with CodeDOM.
 * InitializeMethods then loads the DLL, finds the type and its four methods, and creates the
 * instance that every object of this class shares. A compile or load failure escapes the static
 * constructor, so the type cannot be used for the rest of the process.
 */
using System;
using System.Windows.Forms;
using System.Reflection;
using System.IO;
using Microsoft.CSharp;
using System.CodeDom.Compiler;
using System.CodeDom;
using System.Linq;
namespace Subassembly
{
    internal class Combibord_light_V2021
    {
        
        /// <summary>
        /// Shared by all objects of this class; the instance methods below keep no state of their
        /// own.
        /// </summary>
        private static Object _subassemblyProxy;
        private static MethodInfo _DrawMethod;
        private static MethodInfo _GetLogicalNamesMethod;
        private static MethodInfo _GetInputParametersMethod;
        private static MethodInfo _GetOutputParametersMethod;
        #region Constructor
        //Loads the subassembly proxy
        static Combibord_light_V2021()
        {
            _subassemblyProxy = null;
            _DrawMethod = null;
            _GetLogicalNamesMethod = null;
            _GetInputParametersMethod = null;
            _GetOutputParametersMethod = null;

            

            // The proxy DLL sits beside this assembly, but the template sits beside the host
            // executable, and the two folders can differ.
            string proxyDllFolder = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            
            string proxyDllFile = Path.Combine(proxyDllFolder, "2507d58bc3594227bfaba7f348fc3683_Proxy.dll");
            string compilerTemplateFolder = Path.GetDirectoryName(Application.ExecutablePath);
            string compilerTemplateFile = Path.Combine(compilerTemplateFolder, "ProxyDllTemplate.tpl");
            bool compileProxy = false;
            // Rebuild when the DLL is missing or the template is newer than it; with no template
            // present, an existing DLL is kept as it is.
            if (!File.Exists(proxyDllFile))
            {
                compileProxy = true;
            }
            else if (File.Exists(compilerTemplateFile))
            {
                // For example, a DLL last written before the template was last saved gets
                // recompiled.
                DateTime proxyDllDate = File.GetLastWriteTime(proxyDllFile);
                DateTime compilerTemplateDate = File.GetLastWriteTime(compilerTemplateFile);
                if (proxyDllDate < compilerTemplateDate)
                {
                    compileProxy = true;
                }
            }

            // A missing proxy needs the template to exist, otherwise ReadAllText throws here.
            if (compileProxy)
            {
                //read template code
                string templateCode = File.ReadAllText(compilerTemplateFile);
                //update template code
                string subassemblyClassName = "Combibord_light_V2021";
                string mainFileName = "2507d58bc3594227bfaba7f348fc3683";
                // Plain text substitution replaces every occurrence of each placeholder.
                string sourceCodes = templateCode.Replace("%SubassemblyClassName_Proxy%", subassemblyClassName).Replace("%XamlFileName_Proxy%", mainFileName).Replace("%Version_Proxy%","13.0.1361.0");
                //code dependant assemblies
                string formsDll = "System.Windows.Forms.dll";
                string cSharpDll = "Microsoft.CSharp.dll";
                string SystemDll = "System.dll";
                String[] dependantAssemblies = { formsDll, cSharpDll,SystemDll };
                //compile the proxy dll
                if (File.Exists(proxyDllFile))
                {
                    // Deleting first means a failed build leaves no old DLL behind, so the next
                    // start tries to compile again.
                    File.Delete(proxyDllFile);
                }
                CompileCodes(sourceCodes, dependantAssemblies, proxyDllFile);
            }

            //Load the proxy dll
            InitializeMethods(proxyDllFile);
            
        }

        private static void InitializeMethods(string dllFile)
        {
            // Any load, type lookup or creation failure escapes the static constructor with its
            // cause, as a failed compile does.
            try
            {
                System.Reflection.Assembly proxyAssembly = System.Reflection.Assembly.LoadFrom(dllFile);
                //Type is assembly specific
                Type proxyType = proxyAssembly.GetType("Autodesk.SubassemblyComposer.CivilRuntime.Combibord_light_V2021", true);

                _DrawMethod = proxyType.GetMethod("Draw");
                _GetLogicalNamesMethod = proxyType.GetMethod("GetLogicalNames");
                _GetInputParametersMethod = proxyType.GetMethod("GetInputParameters");
                _GetOutputParametersMethod = proxyType.GetMethod("GetOutputParameters");
                // Created only once here; each forwarder below invokes its method on this
                // instance.
                _subassemblyProxy = Activator.CreateInstance(proxyType);
            }
            catch (Exception e)
            {
                throw new ApplicationException("Failed to load the proxy " + dllFile + "!", e);
            }
        }

        //compile code
        private static void CompileCodes(string sourceCodes, string[] assembliesReferenced, string outputDLLPath)
        {
            //Set up parameters
            CompilerParameters cp = new CompilerParameters(assembliesReferenced, outputDLLPath, true);
            // The third constructor argument asks for debug information, and the output is a
            // library written to outputDLLPath.
            cp.GenerateExecutable = false;
            CSharpCodeProvider codeProvider = new CSharpCodeProvider();
            try
            {
                CompilerResults results = codeProvider.CompileAssemblyFromSource(cp, sourceCodes);
                if (results.Errors.HasErrors)
                {
                    // The message lists each compiler error on its own line; warnings alone do not
                    // fail the build.
                    throw new ApplicationException("Failed to compile assembly from source!" + Environment.NewLine + string.Join(Environment.NewLine, results.Errors.Cast<CompilerError>()));
                }
            }
            finally
            {
                if (codeProvider != null)
                    codeProvider.Dispose();
            }
        }

        #endregion


        #region Public API Methods Invoked By Civil 3D

        /// <summary>
        /// Each forwarder passes no arguments and discards any return value; an exception thrown
        /// inside the proxy reaches the caller wrapped in a TargetInvocationException.
        /// </summary>
        public void Draw() { _DrawMethod.Invoke(_subassemblyProxy, null); }
        public void GetLogicalNames() { _GetLogicalNamesMethod.Invoke(_subassemblyProxy, null); }
        public void GetOutputParameters() { _GetOutputParametersMethod.Invoke(_subassemblyProxy, null); }
        public void GetInputParameters() { _GetInputParametersMethod.Invoke(_subassemblyProxy, null); }
        #endregion
    }
}
