using EasyScreenRecorder.Models;
using Xunit;

namespace EasyScreenRecorder.Tests
{
    public class ServiceProviderTests
    {
        public interface IClock { }
        public class Clock : IClock { }
        public class Alarm
        {
            public Alarm(IClock Clock) { this.Clock = Clock; }
            public IClock Clock { get; }
        }
        public class Counter { }
        public interface IRule { }
        public class Rule : IRule { }

        private class Module : IModule
        {
            public void OnLoad(IBinder Binder)
            {
                Binder.Bind<IClock, Clock>(true);
                Binder.Bind<IRule, Rule>(false);
                Binder.BindSingleton<Counter>();
                Binder.Bind<string>(() => "made by the factory", false);
            }
        }

        [Fact]
        public void BindingsDecideSingletonsAndInjectConstructors()
        {
            ServiceProvider.LoadModule(new Module());

            Assert.Same(ServiceProvider.Get<IClock>(), ServiceProvider.Get<IClock>());
            Assert.NotSame(ServiceProvider.Get<IRule>(), ServiceProvider.Get<IRule>());
            Assert.Same(ServiceProvider.Get<Counter>(), ServiceProvider.Get<Counter>());
            Assert.Equal("made by the factory", ServiceProvider.Get<string>());

            // Not bound: built anew each time, with its constructor's services injected.
            var alarm = ServiceProvider.Get<Alarm>();
            Assert.Same(ServiceProvider.Get<IClock>(), alarm.Clock);
            Assert.NotSame(alarm, ServiceProvider.Get<Alarm>());
            Assert.Throws<System.InvalidOperationException>(() => ServiceProvider.Get<IMessageProvider>());
        }
    }
}
