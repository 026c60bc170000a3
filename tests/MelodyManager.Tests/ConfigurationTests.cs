/*
 * Tests that TasksHandler turns a tasks section into task settings, that PlugIn compiles scripts
 * and reports failure, and that Superviser's private CombineInFolder keeps file names inside their
 * folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml;
using Xunit;

namespace MelodyManager.Tests
{
    public class ConfigurationTests
    {
        [Fact]
        public void TasksSectionGivesOneConfigurationPerTaskInOrder()
        {
            var section = new XmlDocument();
            // The section holds an XML comment node and a second task that gives only an id and a
            // script, so the assertions show that the comment yields no task and that a missing
            // active attribute reads as false.
            section.LoadXml(
                "<tasks><!-- tasks --><task id='a' active='true' nbProcess='2' maxInDesignInstances='-1'><inputPath>in</inputPath>" +
                "<script language='CSharp'><pluginFiles><pluginFile>a.cs</pluginFile></pluginFiles><externalAssemblies/></script></task>" +
                "<task id='b'><script language='VBNet'/></task></tasks>");

            var tasks = (List<TaskConfiguration>)new TasksHandler().Create(null, null, section.DocumentElement);

            Assert.Equal(new[] { "a", "b" }, tasks.ConvertAll(t => t.Id));
            Assert.True(tasks[0].Active);
            Assert.Equal(2, tasks[0].NbProcess);
            Assert.Equal(-1, tasks[0].MaxInDesignInstances);
            Assert.Equal("in", tasks[0].InputPath);
            Assert.Equal(new[] { "a.cs" }, tasks[0].Script.PluginFiles);
            Assert.Empty(tasks[0].Script.ExternalAssemblies);
            Assert.False(tasks[1].Active);
        }

        /// <summary>
        /// Each call writes the source to a new temp file and compiles it as the only plug-in file,
        /// with no external assemblies.
        /// </summary>
        private static PlugIn Compile(string source, string language = "CSharp")
        {
            string file = Path.GetTempFileName() + ".cs";
            File.WriteAllText(file, source);
            var plugIn = new PlugIn(new ScriptConfiguration { Language = language, PluginFiles = new List<string> { file }, ExternalAssemblies = new List<string>() });
            plugIn.Compile();
            return plugIn;
        }

        [Fact]
        public void PlugInRejectsBadScripts()
        {
            // These three cases cover the three failures: a syntax error throws
            // ApplicationException, an unknown language throws ArgumentException, and a script
            // without an IPlugin class compiles but gives no instance.
            var error = Assert.Throws<ApplicationException>(() => Compile("public class Broken {"));
            Assert.StartsWith("Script compilation failed!", error.Message);

            Assert.Throws<ArgumentException>(() => Compile("public class Fine {}", "Cobol"));

            Assert.Null(Compile("public class NoPlugIn {}").GetInterfaceInstance(typeof(IPlugin)));
        }

        [Fact]
        public void CombineInFolderRefusesNamesOutsideTheFolder()
        {
            // CombineInFolder is private and static, so it is called through reflection, and any
            // exception it throws arrives wrapped in TargetInvocationException.
            MethodInfo combine = typeof(Superviser).GetMethod("CombineInFolder", BindingFlags.NonPublic | BindingFlags.Static);
            string folder = Path.Combine(Path.GetTempPath(), "out");

            Assert.Equal(Path.Combine(folder, "job", "a.txt"), combine.Invoke(null, new object[] { folder, "job/a.txt" }));
            // "../outside/x" resolves to a sibling folder whose path starts with the same
            // characters as ".../out", so it checks more than a plain string prefix test would.
            foreach (string name in new[] { "../x", "../outside/x" })
            {
                var error = Assert.Throws<TargetInvocationException>(() => combine.Invoke(null, new object[] { folder, name }));
                Assert.Equal("Invalid path '" + name + "'", error.InnerException.Message);
            }
        }
    }
}
