using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel.Description;

namespace KactusDiscovery
{
    /// <summary>
    /// Hands the known types that an operation declares with ServiceKnownType to its serializer,
    /// which Mono's WCF leaves out for synchronous operations; an object array inside an object
    /// argument or result fails to serialize without them.
    /// </summary>
    public class KnownTypesBehavior : DataContractSerializerOperationBehavior
    {
        private readonly OperationDescription operation;

        public KnownTypesBehavior(OperationDescription operation) : base(operation)
        {
            this.operation = operation;
        }

        public override XmlObjectSerializer CreateSerializer(Type type, string name, string ns, IList<Type> knownTypes)
        {
            return base.CreateSerializer(type, name, ns, knownTypes.Union(this.operation.KnownTypes).ToList());
        }

        /// <summary>
        /// Puts this behavior in place of the DataContractSerializerOperationBehavior of each
        /// operation of the endpoint.
        /// </summary>
        public static void Aplicar(ServiceEndpoint endpoint)
        {
            foreach (OperationDescription operation in endpoint.Contract.Operations)
            {
                operation.Behaviors.Remove<DataContractSerializerOperationBehavior>();
                operation.Behaviors.Add(new KnownTypesBehavior(operation));
            }
        }
    }
}
