using System;
using EasyScreenRecorder.Models;
using Xunit;

namespace EasyScreenRecorder.Tests
{
    /// <summary>
    /// ServiceProvider is static state; xUnit runs tests of one collection one after another, so
    /// these tests don't interleave with others that load modules.
    /// </summary>
    [Collection("Global")]
    public class ServiceProviderTests
    {
        public interface IClock { }
        public class Clock : IClock { }
        public class Alarm
        {
            public Alarm(IClock Clock) { this.Clock = Clock; }
            public IClock Clock { get; }
        }
        public interface IRule { }
        public class Rule : IRule { }
        public class Label { public string Text; }
        public interface IUnbound { }

        private class Module : IModule
        {
            public void OnLoad(IBinder Binder)
            {
                // true binds a singleton (the same instance on every Get); false builds a new
                // instance on every Get.
                Binder.Bind<IClock, Clock>(true);
                Binder.Bind<IRule, Rule>(false);
                // A factory binding is called once: Get<Label> returns the same instance both
                // times.
                Binder.Bind(() => new Label { Text = "made by the factory" });
            }
        }

        [Fact]
        public void BindingsDecideSingletonsAndInjectConstructors()
        {
            ServiceProvider.LoadModule(new Module());

            Assert.Same(ServiceProvider.Get<IClock>(), ServiceProvider.Get<IClock>());
            Assert.NotSame(ServiceProvider.Get<IRule>(), ServiceProvider.Get<IRule>());
            Assert.Same(ServiceProvider.Get<Label>(), ServiceProvider.Get<Label>());
            Assert.Equal("made by the factory", ServiceProvider.Get<Label>().Text);

            // Not bound: built anew each time, with its constructor's services injected.
            var alarm = ServiceProvider.Get<Alarm>();
            Assert.Same(ServiceProvider.Get<IClock>(), alarm.Clock);
            Assert.NotSame(alarm, ServiceProvider.Get<Alarm>());
            // IUnbound has no binding and, as an interface, cannot be built, so Get throws.
            Assert.Throws<InvalidOperationException>(() => ServiceProvider.Get<IUnbound>());
        }
    }
}
