// Stand-in for the .NET Framework's System.Configuration.Install (InstallContext, Installer,
// AssemblyInstaller), which Mono on Linux leaves empty. Only the members that InstallUtil.cs
// and the sample service call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;

namespace System.Configuration.Install
{
    /// <summary>
    /// The parameters of an install, made from its name=value command line.
    /// </summary>
    public class InstallContext
    {
        private readonly StringDictionary _parameters = new StringDictionary();

        public InstallContext(string[] commandLine)
        {
            foreach (string eachArgument in commandLine)
            {
                string[] nameAndValue = eachArgument.Split(new[] { '=' }, 2);
                // An argument without '=' throws IndexOutOfRangeException here, and a leading / or
                // - stays part of the key, whereas the .NET class strips that prefix.
                _parameters[nameAndValue[0]] = nameAndValue[1];
            }
        }

        /// <summary>
        /// Gets the parameters; their keys are case-insensitive.
        /// </summary>
        public StringDictionary Parameters
        {
            get { return _parameters; }
        }
    }

    /// <summary>
    /// An installer that runs its child installers with its own context.
    /// </summary>
    public class Installer : Component
    {
        private readonly List<Installer> _installers = new List<Installer>();

        public InstallContext Context { get; set; }

        public List<Installer> Installers
        {
            get { return _installers; }
        }

        public virtual void Install(IDictionary stateSaver)
        {
            // All children share the one state dictionary here; the .NET class gives each child a
            // nested dictionary and rolls back on failure.
            RunChildren(child => child.Install(stateSaver));
        }

        public virtual void Commit(IDictionary savedState)
        {
            RunChildren(child => child.Commit(savedState));
        }

        public virtual void Uninstall(IDictionary savedState)
        {
            RunChildren(child => child.Uninstall(savedState));
        }

        private void RunChildren(Action<Installer> step)
        {
            foreach (Installer eachChild in _installers)
            {
                eachChild.Context = Context;
                step(eachChild);
            }
        }
    }

    /// <summary>
    /// Runs the [RunInstaller(true)] installers of an assembly, keeping their state in a .InstallState file beside it.
    /// </summary>
    public class AssemblyInstaller : Installer
    {
        private readonly string[] _commandLine;

        public AssemblyInstaller(string fileName, string[] commandLine)
        {
            Path = fileName;
            _commandLine = commandLine;
        }

        public string Path { get; set; }

        /// <summary>
        /// Nothing here reads UseNewContext, whereas the .NET AssemblyInstaller builds a fresh
        /// context with its own log file when it is true.
        /// </summary>
        public bool UseNewContext { get; set; }

        private string StatePath
        {
            get { return System.IO.Path.ChangeExtension(System.IO.Path.GetFullPath(Path), ".InstallState"); }
        }

        public override void Install(IDictionary stateSaver)
        {
            LoadInstallers();
            base.Install(stateSaver);
            using (FileStream stream = File.Create(StatePath))
            {
                new BinaryFormatter().Serialize(stream, stateSaver);
            }
        }

        public override void Commit(IDictionary savedState)
        {
            LoadInstallers();
            base.Commit(savedState);
        }

        public override void Uninstall(IDictionary savedState)
        {
            LoadInstallers();
            if (File.Exists(StatePath))
            {
                using (FileStream stream = File.OpenRead(StatePath))
                {
                    savedState = (IDictionary)new BinaryFormatter().Deserialize(stream);
                }
            }
            base.Uninstall(savedState);
            File.Delete(StatePath);
        }

        private void LoadInstallers()
        {
            Assembly assembly = Assembly.LoadFrom(Path);
            Context = new InstallContext(_commandLine);
            Context.Parameters["assemblypath"] = System.IO.Path.GetFullPath(Path);
            Installers.Clear();
            foreach (Type eachType in assembly.GetExportedTypes())
            {
                RunInstallerAttribute attribute = eachType.GetCustomAttribute<RunInstallerAttribute>();
                if (typeof(Installer).IsAssignableFrom(eachType) && attribute != null && attribute.RunInstaller)
                {
                    Installers.Add((Installer)Activator.CreateInstance(eachType));
                }
            }
        }
    }
}
