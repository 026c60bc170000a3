using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.CodeDom.Compiler;
using Microsoft.CSharp;
using System.IO;
using Microsoft.VisualBasic;
using System.Reflection;
using NLog;

namespace MelodyManager
{
	/// <summary>
	/// Compiles configured script files into an in-memory assembly and instantiates the class that
	/// implements a requested interface.
	/// </summary>
	public class PlugIn
	{
		private static Logger log = LogManager.GetCurrentClassLogger();
		public List<string> Assemblies = new List<string>();
        private List<string> pluginFiles = new List<string>();
		private CompilerResults compilationResult;
		private Assembly compiledAssembly;
		private NETLanguage language;
		private string compilerOptions;

		public PlugIn(ScriptConfiguration scriptConfiguration)
		{
			Assemblies = scriptConfiguration.ExternalAssemblies;
            pluginFiles = scriptConfiguration.PluginFiles;
			// Case-insensitive. An unknown language name throws ArgumentException here, before any
			// compilation.
			language = (NETLanguage) System.Enum.Parse(typeof(NETLanguage), scriptConfiguration.Language, true);
			compilerOptions = scriptConfiguration.CompilerOptions;
		}

		public void Compile()
		{
			CodeDomProvider compilerProvider;

			switch (language)
			{
				case NETLanguage.CSharp:
					compilerProvider = new CSharpCodeProvider();
					break;
				case NETLanguage.VBNet:
					compilerProvider = new VBCodeProvider();
					break;
				default:
					throw new ArgumentException("Language " + language.ToString() + " is not supported by our compiler object!");
			}

			// create compiler parameters
			CompilerParameters compilerParameters = new CompilerParameters();
			compilerParameters.GenerateInMemory = true;
			compilerParameters.IncludeDebugInformation = false;
			compilerParameters.WarningLevel = 4;
			compilerParameters.TreatWarningsAsErrors = false;
			compilerParameters.CompilerOptions = compilerOptions;
			// Appended after the configured options. With no configured options, this yields just
			// " /optimize".
			compilerParameters.CompilerOptions += " /optimize";

			// Get assemblies loaded by default

            var defaultAssemblies = AppDomain.CurrentDomain.GetAssemblies().Where(a => a.GlobalAssemblyCache);
            var defaultAssembliesFullName = defaultAssemblies.Select(a => a.Location).ToArray();

			compilerParameters.ReferencedAssemblies.AddRange(defaultAssembliesFullName);
            log.Debug("Assemblies loaded by default :" + string.Join(";\n", defaultAssembliesFullName));

			// Add configured assemblies
			foreach (string assemblyName in Assemblies)
			{
                // Configured names are resolved against the private bin path. Path.Combine throws
                // if RelativeSearchPath is null.
                string assName = Path.Combine(AppDomain.CurrentDomain.RelativeSearchPath, assemblyName);
                // Matched by file name, case-insensitively, so an assembly is not referenced
                // twice.
                Assembly ass = defaultAssemblies.Where(a => a.ManifestModule.Name.ToLower() == Path.GetFileName(assName).ToLower()).FirstOrDefault();
                if (ass == null)
                {
                    if (System.IO.File.Exists(assName))
                    {
                        compilerParameters.ReferencedAssemblies.Add(assName);
                        log.Debug("Add Assembly :" + assName);
                    }
                    else
                    {
                        // Not on disk: the bare name is passed on for the compiler to resolve.
                        compilerParameters.ReferencedAssemblies.Add(assemblyName);
                        log.Debug("Add Assembly :" + assemblyName);
                    }
                }
                else
                {
                    log.Debug("Assembly already loaded :{0}", ass.Location);
                }
			}
            log.Debug("CompilerOptions :" + compilerParameters.CompilerOptions);
            // Compile our code
			compilationResult = compilerProvider.CompileAssemblyFromFile(compilerParameters, pluginFiles.ToArray());

			// Check for compilation errors
			if (compilationResult.Errors.HasErrors)
			{
				// Try to fetch exhaustive error informations out of the error object
				StringBuilder errorMessages = new StringBuilder();
				// The collection also holds warnings, which are listed alongside the errors.
				foreach (CompilerError error in compilationResult.Errors)
				{
					errorMessages.Append(string.Format("File '{0}', Line {1}, Col {2}: Error {3} - {4}\n", error.FileName, error.Line, error.Column, error.ErrorNumber, error.ErrorText));
				}

				// Throw an exception that holds error informations
				throw new ApplicationException("Script compilation failed!\n" + errorMessages.ToString());
			}
			else
			{
				// Because of GenerateInMemory is set true, we do not get a 
				// temp assembly
				compiledAssembly = compilationResult.CompiledAssembly;
			}
		}

		/// <summary>
		/// Requires Compile to have succeeded. Returns the first class, in GetTypes order, whose
		/// interface matches by full name, or null if none does. The class needs a parameterless
		/// constructor.
		/// </summary>
		public object GetInterfaceInstance(Type interfaceType)
		{
			// We will search through all classes in the assembly and return our
			// class that implements the requested interface
			Type[] types = compiledAssembly.GetTypes();
			foreach (Type t in types)
			{
				// Find suitable type that is a class and has the correct interface implemented
				if (t.IsClass & (t.GetInterface(interfaceType.Name) != null))
				{
					// Create a new instance of our type and return it
					if (t.GetInterface(interfaceType.Name).FullName == interfaceType.FullName)
					{
						return compiledAssembly.CreateInstance(t.FullName);
					}
				}
			}
			return null;
		}
	}
}
