// Stand-in for the SDK of the Evvovik host program, which cannot be had here: the members that
// EvvovikCameraControllerModule calls, and the few that the host's part (example/, tests/) needs
// to load it. Not the real SDK.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace Evvovik.Api.Common.V2
{
    /// <summary>
    /// A module that the host loads: it registers, then wires, then activates its components.
    /// </summary>
    public interface IGenericClientStub
    {
        void RegisterComponents(IServiceRegistrar serviceRegistrar);
        void WireComponents(IServiceLocator serviceLocator);
        void ActivateComponents(IServiceLocator serviceLocator);
    }

    public interface IServiceRegistrar
    {
    }

    public interface IServiceLocator
    {
        T Resolve<T>();
    }

    /// <summary>
    /// The host's services, one instance per type.
    /// </summary>
    public class ServiceLocator : IServiceRegistrar, IServiceLocator
    {
        private readonly Dictionary<Type, object> _services = new Dictionary<Type, object>();

        public void Register<T>(T service)
        {
            _services[typeof(T)] = service;
        }

        public T Resolve<T>()
        {
            return (T)_services[typeof(T)];
        }
    }
}

namespace Evvovik.Api.Common.V2.CoreServices
{
    public interface ILoggerFactory
    {
        ILogger GetLogger(string name);
    }

    public interface ILogger
    {
        void Debug(string message);
        void Info(string message);
        void Error(string message, Exception ex);
    }

    /// <summary>
    /// Hands out loggers that write one console line per call: level, logger name, message.
    /// </summary>
    public class ConsoleLoggerFactory : ILoggerFactory
    {
        public ILogger GetLogger(string name)
        {
            return new ConsoleLogger(name);
        }

        private class ConsoleLogger : ILogger
        {
            private readonly string _name;

            public ConsoleLogger(string name)
            {
                _name = name;
            }

            public void Debug(string message)
            {
                Write("DEBUG", message);
            }

            public void Info(string message)
            {
                Write("INFO", message);
            }

            public void Error(string message, Exception ex)
            {
                Write("ERROR", $"{message} {ex.Message}");
            }

            private void Write(string level, string message)
            {
                Console.WriteLine($"{level} {_name}: {message}");
            }
        }
    }

    /// <summary>
    /// Hands each raised event to every handler registered for its type, on the raising thread.
    /// </summary>
    public class EventAggregator
    {
        private readonly List<Delegate> _handlers = new List<Delegate>();

        public void RegisterFor<T>(Action<T> handler)
        {
            lock (_handlers)
            {
                _handlers.Add(handler);
            }
        }

        public void RaiseEvent<T>(T evt)
        {
            Delegate[] handlers;
            lock (_handlers)
            {
                handlers = _handlers.ToArray();
            }
            foreach (var handler in handlers)
            {
                (handler as Action<T>)?.Invoke(evt);
            }
        }
    }
}

namespace Evvovik.Business.Siucom.Contracts
{
    /// <summary>
    /// A video message between the host and its modules; the first parameter names it.
    /// </summary>
    public class VideoEvent
    {
        public string[] MessageParams { get; } = new string[3];
    }
}

namespace Evvovik.Shared.Tools
{
    /// <summary>
    /// Queues delegates to one dispatcher thread, shared by every DispatcherContext, which runs
    /// them one at a time, in order.
    /// </summary>
    public class DispatcherContext
    {
        private static readonly BlockingCollection<Delegate> _queue = StartDispatcher();

        public void BeginInvoke(Delegate method)
        {
            _queue.Add(method);
        }

        private static BlockingCollection<Delegate> StartDispatcher()
        {
            var queue = new BlockingCollection<Delegate>();
            var thread = new Thread(() =>
            {
                foreach (var method in queue.GetConsumingEnumerable())
                {
                    method.DynamicInvoke();
                }
            });
            thread.IsBackground = true;
            thread.Start();
            return queue;
        }
    }
}
