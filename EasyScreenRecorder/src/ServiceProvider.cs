using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using EasyScreenRecorder.Models;

namespace EasyScreenRecorder
{
    /// <summary>
    /// The program's service container: modules bind interfaces to implementations, and Get
    /// builds them with constructor injection. A type that is not bound is built anew on each
    /// Get.
    /// </summary>
    public static class ServiceProvider
    {
        private static readonly object Sync = new object();
        private static readonly Dictionary<Type, Func<object>> Factories = new Dictionary<Type, Func<object>>();
        private static readonly Dictionary<Type, object> Singletons = new Dictionary<Type, object>();
        private static readonly List<IModule> Modules = new List<IModule>();
        private static string _settingsDir;

        public static void LoadModule(IModule Module)
        {
            Module.OnLoad(new Binder());
            Modules.Add(Module);
        }

        /// <summary>Disposes the loaded modules that are disposable.</summary>
        public static void Dispose()
        {
            foreach (var module in Modules.OfType<IDisposable>())
                module.Dispose();
            Modules.Clear();
        }

        public static T Get<T>() => (T)Get(typeof(T));

        public static object Get(Type Type)
        {
            Func<object> factory;
            lock (Sync)
                Factories.TryGetValue(Type, out factory);
            return factory != null ? factory() : Create(Type);
        }

        /// <summary>Builds a type through its constructor with the most parameters, each one got from the container.</summary>
        private static object Create(Type Type)
        {
            if (Type.IsInterface || Type.IsAbstract)
                throw new InvalidOperationException("No binding for " + Type.FullName);

            var constructor = Type.GetConstructors().OrderByDescending(M => M.GetParameters().Length).FirstOrDefault()
                ?? throw new InvalidOperationException("No public constructor on " + Type.FullName);
            return constructor.Invoke(constructor.GetParameters().Select(M => Get(M.ParameterType)).ToArray());
        }

        private static void Register(Type Type, Func<object> Factory, bool Singleton)
        {
            lock (Sync)
            {
                Singletons.Remove(Type);
                Factories[Type] = Singleton ? () => GetSingleton(Type, Factory) : Factory;
            }
        }

        private static object GetSingleton(Type Type, Func<object> Factory)
        {
            lock (Sync)
            {
                if (!Singletons.TryGetValue(Type, out var instance))
                    Singletons[Type] = instance = Factory();
                return instance;
            }
        }

        private class Binder : IBinder
        {
            public void Bind<TInterface, TImplementation>(bool Singleton = true) where TImplementation : TInterface
            {
                Register(typeof(TInterface), () => Create(typeof(TImplementation)), Singleton);
            }

            public void Bind<T>(Func<T> Factory, bool Singleton = true)
            {
                Register(typeof(T), () => Factory(), Singleton);
            }

            public void BindSingleton<T>()
            {
                Register(typeof(T), () => Create(typeof(T)), true);
            }
        }

        public static IMessageProvider MessageProvider => Get<IMessageProvider>();

        /// <summary>The folder of the settings and the data store; an absolute path.</summary>
        public static string SettingsDir
        {
            get => _settingsDir ?? DefaultSettingsDir;
            set => _settingsDir = value == null ? null : Path.GetFullPath(value);
        }

        /// <summary>The settings folder when --settings names none.</summary>
        public static string DefaultSettingsDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EasyScreenRecorder");

        public static string AppDir => AppContext.BaseDirectory;

        public static Version AppVersion => Assembly.GetExecutingAssembly().GetName().Version;

        /// <summary>Opens a file, folder or address with the program the shell associates with it.</summary>
        public static void LaunchFile(ProcessStartInfo StartInfo)
        {
            StartInfo.UseShellExecute = true;
            Process.Start(StartInfo);
        }
    }
}
