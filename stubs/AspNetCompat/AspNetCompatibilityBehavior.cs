// Stand-in for .NET Framework's ASP.NET-compatibility mode of WCF, which Mono lacks: Mono's WCF runs an
// operation without putting the request's HttpContext on that thread. This service behavior sets
// HttpContext.Current to the request's context before each operation and clears it after. Under Mono the
// request context has a non-public property Context whose Source is the HttpContext.
using System;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Web;

namespace AspNetCompat
{
    public class AspNetCompatibilityBehavior : IServiceBehavior, ICallContextInitializer
    {
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        public object BeforeInvoke(InstanceContext instanceContext, IClientChannel channel, Message message)
        {
            HttpContext previous = HttpContext.Current;
            RequestContext request = OperationContext.Current == null ? null : OperationContext.Current.RequestContext;
            object context = request == null ? null : Read(request, "Context");
            HttpContext source = context == null ? null : Read(context, "Source") as HttpContext;
            if (source != null)
                HttpContext.Current = source;
            return previous;
        }

        public void AfterInvoke(object correlationState)
        {
            HttpContext.Current = correlationState as HttpContext;
        }

        static object Read(object target, string name)
        {
            PropertyInfo property = target.GetType().GetProperty(name, Any);
            return property == null ? null : property.GetValue(target, null);
        }

        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            foreach (ChannelDispatcherBase channelDispatcher in serviceHostBase.ChannelDispatchers)
                foreach (EndpointDispatcher endpoint in ((ChannelDispatcher)channelDispatcher).Endpoints)
                    foreach (DispatchOperation operation in endpoint.DispatchRuntime.Operations)
                        operation.CallContextInitializers.Add(this);
        }

        public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase,
            System.Collections.ObjectModel.Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
        {
        }

        public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
        }
    }

    public class AspNetCompatibilityElement : BehaviorExtensionElement
    {
        public override Type BehaviorType { get { return typeof(AspNetCompatibilityBehavior); } }

        protected override object CreateBehavior() { return new AspNetCompatibilityBehavior(); }
    }
}
