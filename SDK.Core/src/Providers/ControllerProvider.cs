namespace SDK.Core.IPC.Providers
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using SDK.Core.IPC.Attributes;
    using SDK.Core.IPC.Responses;
    using Microsoft.Extensions.DependencyInjection;
    using Newtonsoft.Json.Linq;

    #region public class ControllerProvider

    /// <summary>
    /// Service Provider for controllers.
    /// </summary>
    public sealed class ControllerProvider
    {
        private readonly IServiceProvider serviceProvider;
        private readonly Dictionary<string, ControllerMethodsProvider> controllerTypeProviders = new Dictionary<string, ControllerMethodsProvider>();

        /// <summary>
        /// Initializes a new instance of the <see cref="ControllerProvider" /> class.
        /// </summary>
        /// <param name="serviceProvider">The service provider.</param>
        /// <exception cref="ArgumentNullException">serviceProvider</exception>
        public ControllerProvider(IServiceProvider serviceProvider)
        {
            this.serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ControllerProvider" /> class.
        /// </summary>
        /// <param name="serviceProvider">The service provider.</param>
        /// <param name="controllers">The controllers.</param>
        /// <exception cref="ArgumentNullException">serviceProvider</exception>
        /// <exception cref="ArgumentNullException">controllers</exception>
        public ControllerProvider(IServiceProvider serviceProvider, params IController[] controllers)
        {
            // Each controller is registered in array order. A duplicate or undecorated controller
            // throws partway through the constructor.
            if(controllers is null) 
                throw new ArgumentNullException(nameof(controllers));

            this.serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
           
            foreach (IController controller in controllers)
            {
                Register(controller);
            }
        }

        #region Register COntroller methods

        /// <summary>
        /// Adds the controller methods to the controller's methods provider, which contains methods collected from inspecting the type.
        /// </summary>
        /// <exception cref="System.ArgumentException">The type is not a controller or its name is already registered.</exception>
        public ControllerProvider Register<T>() where T : IController
        {
            Type type = typeof(T);

            // Try to find the controller attribute
            var controllerTypeAttribute = Attribute.GetCustomAttributes(type).FirstOrDefault(p => p is ControllerAttribute) as ControllerAttribute;

            if (controllerTypeAttribute is null)
                throw new ArgumentException($"'{type}' is not decorated with '{nameof(ControllerAttribute)}' and cannot be registered as a Controller.");

            string controllerName = controllerTypeAttribute.Name;

            // The check happens before resolving the provider, so a duplicate name does not
            // resolve or initialize another ControllerMethodsProvider.
            if (controllerTypeProviders.ContainsKey(controllerName))
                throw new ArgumentException("Controller with '" + controllerName + "' name is already registered.");

            // Lookup is by the attribute's Name, not the type name. A type registered this way is
            // resolved from the container for each call.
            controllerTypeProviders.Add(controllerName, serviceProvider.GetRequiredService<ControllerMethodsProvider>().Initialize(type));

            return this;
        }

        /// <summary>
        /// Adds the controller methods to the controller's methods provider, which contains methods collected from inspecting the concrete object.
        /// </summary>
        /// <param name="controller">The controller.</param>
        /// <exception cref="System.ArgumentNullException">controller</exception>
        /// <exception cref="System.ArgumentException">The controller is not decorated or its name is already registered.</exception>
        public ControllerProvider Register(IController controller)
        {
            if (controller is null) 
                throw new ArgumentNullException(nameof(controller));

            var type = controller.GetType();

            // Try to find the controller attribute
            var controllerTypeAttribute = Attribute.GetCustomAttributes(type).FirstOrDefault(p => p is ControllerAttribute) as ControllerAttribute;

            if (controllerTypeAttribute is null)
                throw new ArgumentException($"'{type}' is not decorated with '{nameof(ControllerAttribute)}' and cannot be registered as a Controller.");

            string controllerName = controllerTypeAttribute.Name;

            if (controllerTypeProviders.ContainsKey(controllerName))
                throw new ArgumentException("Controller with '" + controllerName + "' name is already registered.");

            // The given instance is kept and reused for every request, so it is shared across
            // calls.
            controllerTypeProviders.Add(controllerName, serviceProvider.GetRequiredService<ControllerMethodsProvider>().Initialize(controller));

            return this;
        }

        #endregion

        public string Execute(string request)
        {
            try
            {
                if (string.IsNullOrEmpty(request))
                    throw new ArgumentException("Request cannot be null or empty.", nameof(request));

                var response = new RootResponse();
                request = request.Trim();
                var obj = JObject.Parse(request);

                // A request is dropped with a null result when TimeStamp is missing, unparsable,
                // or more than 30 seconds older than UtcNow. For example, a request stamped 45
                // seconds ago is ignored. A timestamp in the future gives a negative difference
                // and always passes. Parsing uses the current culture, so a stamp without a zone
                // is compared as if it were UTC.
                if (obj["TimeStamp"] is null || !DateTime.TryParse(obj["TimeStamp"].ToString(), out DateTime timestamp) || (DateTime.UtcNow - timestamp) > TimeSpan.FromSeconds(30))
                    return null;

                // Only the first object-valued property is processed, because the method returns
                // inside the loop. Any later controllers in the same request are ignored.
                foreach (var item in obj.Properties())
                {
                    if (item.Value.Type == JTokenType.Object)
                    {
                        // A JSON property name is never null here, so only the empty-name check
                        // below can actually fail.
                        string controllerName = item.Name ?? throw new ArgumentException("Controller name doesn't exist.");

                        if (string.IsNullOrEmpty(controllerName))
                            throw new ArgumentException("Controller name cannot be empty.");

                        if (!controllerTypeProviders.TryGetValue(controllerName, out ControllerMethodsProvider controllerMethodsProvider))
                            throw new ArgumentException("'" + controllerName + "' controller is not registered.");

                        var result = controllerMethodsProvider.Execute(controllerName, obj);
                        response.Assign(controllerName, result);

                        return JsonMessageConverter.SerializeObject(response);
                    }
                }
            }
            catch (Exception ex)
            {
                return JsonMessageConverter.SerializeObject(RootResponse.Failure(ex.Message));
            }

            // This is reached when the request has a valid timestamp but no object-valued
            // property. It returns an empty string, which is different from the null returned for
            // stale requests.
            return string.Empty;
        }
    }

    #endregion
}
