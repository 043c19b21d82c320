// Stand-in for MvvmLight's GalaSoft.MvvmLight.Ioc.SimpleIoc, written from this project's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CommonServiceLocator;

namespace GalaSoft.MvvmLight.Ioc
{
    /// <summary>
    /// A container of lazy singletons. Each class is built through its single public constructor,
    /// whose parameters are resolved from the registrations.
    /// </summary>
    public class SimpleIoc : IServiceLocator
    {
        private static readonly SimpleIoc DefaultInstance = new SimpleIoc();

        private readonly object _sync = new object();
        private readonly Dictionary<Type, Type> _classes = new Dictionary<Type, Type>();
        private readonly Dictionary<Type, object> _instances = new Dictionary<Type, object>();
        private readonly HashSet<Type> _creating = new HashSet<Type>();

        public static SimpleIoc Default
        {
            get { return DefaultInstance; }
        }

        #region register
        public void Register<TClass>() where TClass : class
        {
            Register<TClass>(false);
        }

        public void Register<TClass>(bool createInstanceImmediately) where TClass : class
        {
            Add(typeof(TClass), typeof(TClass));
            if (createInstanceImmediately)
            {
                GetInstance<TClass>();
            }
        }

        public void Register<TInterface, TClass>() where TInterface : class where TClass : class, TInterface
        {
            Add(typeof(TInterface), typeof(TClass));
        }

        private void Add(Type serviceType, Type classType)
        {
            lock (_sync)
            {
                Type registered;
                if (_classes.TryGetValue(serviceType, out registered))
                {
                    if (registered != classType)
                    {
                        throw new InvalidOperationException(serviceType.FullName + " is already registered as " + registered.FullName + ".");
                    }

                    return;
                }

                _classes.Add(serviceType, classType);
            }
        }
        #endregion

        #region resolve
        public TService GetInstance<TService>()
        {
            return (TService)GetInstance(typeof(TService));
        }

        /// <summary>
        /// The one instance of a registered type, built on first use. Throws ActivationException for a type not registered.
        /// </summary>
        public object GetInstance(Type serviceType)
        {
            lock (_sync)
            {
                object instance;
                if (_instances.TryGetValue(serviceType, out instance))
                {
                    return instance;
                }

                Type classType;
                if (!_classes.TryGetValue(serviceType, out classType))
                {
                    throw new ActivationException("Type not registered: " + serviceType.FullName);
                }

                if (!_creating.Add(serviceType))
                {
                    throw new ActivationException("Cyclic dependency while building " + serviceType.FullName);
                }

                try
                {
                    instance = Create(classType);
                }
                finally
                {
                    _creating.Remove(serviceType);
                }

                _instances.Add(serviceType, instance);
                return instance;
            }
        }

        private object Create(Type classType)
        {
            ConstructorInfo[] constructors = classType.GetConstructors();
            if (constructors.Length != 1)
            {
                throw new ActivationException(classType.FullName + " needs exactly one public constructor.");
            }

            object[] arguments = constructors[0].GetParameters().Select(p => GetInstance(p.ParameterType)).ToArray();
            return constructors[0].Invoke(arguments);
        }
        #endregion

        #region IServiceLocator
        object IServiceLocator.GetInstance(Type serviceType, string key)
        {
            if (key != null)
            {
                // Any non-null key throws here, unlike MvvmLight, whose SimpleIoc builds and
                // caches a separate instance for each key.
                throw new ActivationException("Keyed instances are not supported: " + serviceType.FullName + ", key " + key);
            }

            return GetInstance(serviceType);
        }

        TService IServiceLocator.GetInstance<TService>(string key)
        {
            return (TService)((IServiceLocator)this).GetInstance(typeof(TService), key);
        }

        IEnumerable<object> IServiceLocator.GetAllInstances(Type serviceType)
        {
            lock (_sync)
            {
                if (!_classes.ContainsKey(serviceType))
                {
                    return new object[0];
                }

                return new[] { GetInstance(serviceType) };
            }
        }

        IEnumerable<TService> IServiceLocator.GetAllInstances<TService>()
        {
            return ((IServiceLocator)this).GetAllInstances(typeof(TService)).Cast<TService>();
        }

        object IServiceProvider.GetService(Type serviceType)
        {
            lock (_sync)
            {
                return _classes.ContainsKey(serviceType) ? GetInstance(serviceType) : null;
            }
        }
        #endregion
    }
}
