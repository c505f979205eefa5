/*
 * Lets a service operation exchange object graphs with shared or circular references, by giving it
 * a DataContractSerializer that preserves object references. When placed on an operation, the
 * attribute builds an ACDWCFDataContractSerializerOperationBehavior for it on both the client and
 * the dispatch side. That behaviour then installs its serializer.
 */
using System;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace BRIDATO.WCF
{
    public class BRIDATOAttributConserverReferencesObjets : System.Attribute, IOperationBehavior
    {
        /// <summary>
        /// Nothing is added here or in Validate; the attribute only changes which serializer the
        /// operation uses.
        /// </summary>
        public void AddBindingParameters(OperationDescription description, System.ServiceModel.Channels.BindingParameterCollection parameters)
        {

        }

        public void ApplyClientBehavior(OperationDescription description, ClientOperation proxy)
        {
            // A new behaviour is built from the same description on each call, and its serializer
            // settings come from the overrides below.
            ACDWCFDataContractSerializerOperationBehavior baseBehavior
                = new ACDWCFDataContractSerializerOperationBehavior(description);
            ((IOperationBehavior)baseBehavior).ApplyClientBehavior(description, proxy);
        }

        public void ApplyDispatchBehavior(OperationDescription description, DispatchOperation dispatch)
        {
            ACDWCFDataContractSerializerOperationBehavior baseBehavior
                = new ACDWCFDataContractSerializerOperationBehavior(description);
            ((IOperationBehavior)baseBehavior).ApplyDispatchBehavior(description, dispatch);
        }

        public void Validate(OperationDescription description)
        {

        }
    }

    public class ACDWCFDataContractSerializerOperationBehavior : DataContractSerializerOperationBehavior
    {
        public ACDWCFDataContractSerializerOperationBehavior(OperationDescription operationDescription)
            : base(operationDescription)
        {

        }

        /// <summary>
        /// Both CreateSerializer overloads are overridden, so the string and XmlDictionaryString
        /// name paths build the same serializer.
        /// </summary>
        public override System.Runtime.Serialization.XmlObjectSerializer CreateSerializer(Type type, string name, string ns, System.Collections.Generic.IList<Type> knownTypes)
        {
            return CreateDataContractSerializer(type, name, ns, knownTypes);
        }

        private static System.Runtime.Serialization.XmlObjectSerializer CreateDataContractSerializer(System.Type type, string name, string ns, System.Collections.Generic.IList<System.Type> knownTypes)
        {
            // preserveObjectReferences writes ids and references instead of repeating shared
            // objects or looping on cycles. A graph of more than 32767 objects makes serialization
            // throw, and extension data is kept for round-tripping.
            return new System.Runtime.Serialization.DataContractSerializer(type, name, ns, knownTypes, maxItemsInObjectGraph: 32767, ignoreExtensionDataObject: false, preserveObjectReferences: true, dataContractSurrogate: null);
        }

        public override System.Runtime.Serialization.XmlObjectSerializer CreateSerializer(Type type, System.Xml.XmlDictionaryString name, System.Xml.XmlDictionaryString ns, System.Collections.Generic.IList<Type> knownTypes)
        {
            // Pour construire le DataContractSerializer avec la possiblité de conserver les références d'objets.
            return new System.Runtime.Serialization.DataContractSerializer(type, name, ns, knownTypes, maxItemsInObjectGraph: 32767, ignoreExtensionDataObject: false, preserveObjectReferences: true, dataContractSurrogate: null);
        }
    }
}
