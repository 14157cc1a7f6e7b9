namespace CYVITIX.TunnelServices
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.Serialization;
    using System.ServiceModel.Description;

    /// <summary>
    /// Mono's message formatter hands the known types of a synchronous operation to no
    /// serializer, so an interface-typed parameter or result (IConfiguration,
    /// IConnectionStateInfo) fails. This serializer behavior adds the operation's known types
    /// itself; both ends of an endpoint apply it.
    /// </summary>
    internal class KnownTypesBehavior : DataContractSerializerOperationBehavior
    {
        private readonly OperationDescription m_Operation;

        private KnownTypesBehavior(OperationDescription operation)
            : base(operation)
        {
            m_Operation = operation;
        }

        public static void Apply(ServiceEndpoint endpoint)
        {
            foreach (var operation in endpoint.Contract.Operations)
            {
                operation.Behaviors.Remove<DataContractSerializerOperationBehavior>();
                operation.Behaviors.Add(new KnownTypesBehavior(operation));
            }
        }

        public override XmlObjectSerializer CreateSerializer(Type type, string name, string ns, IList<Type> knownTypes)
        {
            return base.CreateSerializer(type, name, ns, (knownTypes ?? new Type[0]).Union(m_Operation.KnownTypes).ToList());
        }
    }
}
