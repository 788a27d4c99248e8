namespace SDK.Core.IPC.Providers
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using SDK.Core.IPC.Attributes;
    using Microsoft.Extensions.DependencyInjection;
    using Newtonsoft.Json.Linq;

    #region public class ControllerMethodsProvider

    /// <summary>
    /// Service Provider for controller methods.
    /// </summary>
    public sealed class ControllerMethodsProvider
    {
        #region private fields

        private readonly IServiceProvider serviceProvider;
        private readonly Dictionary<string, MethodProvider> controllerMethods = new Dictionary<string, MethodProvider>();

        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="ControllerMethodsProvider"/> class.
        /// </summary>
        public ControllerMethodsProvider(IServiceProvider services)
        {
            this.serviceProvider = services;
        }

        #region public properties

        /// <summary>
        /// Gets the <see cref="Type"/> of the controller.
        /// </summary>
        /// <value>The type.</value>
        public Type Type { get; private set; }

        /// <summary>
        /// Gets the controller object which contains registered methods.
        /// </summary>
        /// <value>The controller.</value>
        public IController Controller { get; private set; }

        #endregion

        #region public methods

        /// <summary>
        /// Initializes this <see cref="ControllerMethodsProvider"/> instance with a concrete type.
        /// </summary>
        /// <param name="type">The type.</param>
        public ControllerMethodsProvider Initialize(Type type)
        {
            this.Type = type;
            RegisterMethods();
            return this;
        }

        /// <summary>
        /// Initializes this <see cref="ControllerMethodsProvider"/> instance with the concrete object.
        /// </summary>
        /// <param name="controller">The controller.</param>
        /// <exception cref="System.ArgumentNullException">controller</exception>
        public ControllerMethodsProvider Initialize(IController controller)
        {
            this.Controller = controller ?? throw new ArgumentNullException(nameof(controller));
            this.Type = controller.GetType();
            RegisterMethods();
            return this;
        }

        #endregion

        #region internal methods

        internal object Execute(string controllerName, JObject obj)
        {
            // Execute needs a Type, so one of the Initialize overloads must have run first.
            if (this.Type is null)
                throw new NotInitializedException(GetType().Name);

            // When no instance was supplied, the controller is resolved from the container on
            // every call, so each request gets whatever lifetime that registration gives. The type
            // must be registered, or GetRequiredService throws.
            IController controller = this.Controller ?? this.serviceProvider.GetRequiredService(this.Type) as IController;
            ITopLevelMessage result = controller.CreateMessage();

            // This assumes the request holds an object under controllerName. Properties whose
            // value is not an object are skipped, so they are never treated as method calls.
            foreach (var item in (obj[controllerName] as JObject).Properties())
            {
                if(item.Value.Type == JTokenType.Object)
                {
                    var methodName = item.Name;
                    // An unknown method name aborts the whole controller call. Results already
                    // assigned for earlier methods are discarded with it.
                    if (!controllerMethods.TryGetValue(methodName, out MethodProvider methodProvider))
                        throw new ArgumentException($"'{controllerName}' doesn't contain '{methodName}' method.");

                    // The whole request object is passed in, not only this method's node, so the
                    // method provider can find its own arguments under the controller and method
                    // names.
                    object methodResult = methodProvider.Execute(controllerName, methodName,controller, obj);
                    result.Assign(methodName, methodResult);
                }
            }
            return result;
        }

        #endregion

        #region private methods

        /// <summary>
        /// Inspects the type and extracts the registered methods.
        /// </summary>
        private void RegisterMethods()
        {
            if (this.Type is null)
                throw new NotInitializedException(GetType().Name);

            MethodInfo[] methods = this.Type.GetMethods();

            foreach (MethodInfo method in methods)
            {
                // Only public methods carrying MethodAttribute are exposed. Other public methods
                // cannot be called through a request.
                var methodAttribute = method.GetCustomAttributes().FirstOrDefault(p => p is MethodAttribute) as MethodAttribute;

                if (methodAttribute != null)
                {
                    // Two methods with the same attribute name make Dictionary.Add throw. Calling
                    // Initialize twice on one instance also throws here, because the names are
                    // already present.
                    controllerMethods.Add(methodAttribute.Name, serviceProvider.GetRequiredService<MethodProvider>().Initialize(method));
                }
            }
        }

        #endregion
    }

    #endregion
}
