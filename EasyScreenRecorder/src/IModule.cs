using System;

namespace EasyScreenRecorder
{
    public interface IModule
    {
        void OnLoad(IBinder Binder);
    }

    /// <summary>Registration surface handed to IModule.OnLoad.</summary>
    public interface IBinder
    {
        void Bind<TInterface, TImplementation>(bool Singleton = true) where TImplementation : TInterface;

        void Bind<T>(Func<T> Factory, bool Singleton = true);

        void BindSingleton<T>();
    }
}
