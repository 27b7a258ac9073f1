/*
 * Declares the service contract spoken by the gateway's channel: one operation per remote call,
 * each with request and reply Action names that must match the server's. SessionMode.Required
 * makes the binding carry a session, so state such as the login belongs to one channel; this is
 * why a rebuilt channel must log in again. ServiceKnownType(object[]) lets the serializer accept
 * arrays inside parameters typed as object. Ref parameters are sent with the request and their new
 * values are read from the reply; out parameters come only from the reply.
 */
namespace KactusClient.ServiceReference {
    
    
    /// <summary>
    /// The endpoint in the client configuration must name the contract by ConfigurationName, not by
    /// the interface name; Namespace prefixes every Action below.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [global::System.ServiceModel.ServiceContractAttribute(Namespace="http://kactus", ConfigurationName="ServiceReference.IKNmUlgpaWCF", SessionMode=global::System.ServiceModel.SessionMode.Required)]
    public interface IKactusService {
        
        /// <summary>
        /// Delta and OwnerData are typed object, so the values actually sent must be types the
        /// serializer knows, such as object[].
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmUlgpaWCF/AS_ApplyUpdates", ReplyAction="http://kactus/IKNmUlgpaWCF/AS_ApplyUpdatesResponse")]
        [global::System.ServiceModel.ServiceKnownType(typeof(object[]))]
        object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData);
        
        /// <summary>
        /// Params is declared object[] here, unlike the gateway's COM signature; this is why the
        /// gateway wraps single values before calling.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmUlgpaWCF/AS_GetRecords", ReplyAction="http://kactus/IKNmUlgpaWCF/AS_GetRecordsResponse")]
        [global::System.ServiceModel.ServiceKnownType(typeof(object[]))]
        object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData);
        
        [global::System.ServiceModel.ServiceKnownType(typeof(object[]))]
        [global::System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmUlgpaWCF/AS_DataRequest", ReplyAction="http://kactus/IKNmUlgpaWCF/AS_DataRequestResponse")]
        object AS_DataRequest(string ProviderName, object[] Data);
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmUlgpaWCF/AS_GetProviderNames", ReplyAction="http://kactus/IKNmUlgpaWCF/AS_GetProviderNamesResponse")]
        object AS_GetProviderNames();
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmUlgpaWCF/AS_GetParams", ReplyAction="http://kactus/IKNmUlgpaWCF/AS_GetParamsResponse")]
        [global::System.ServiceModel.ServiceKnownType(typeof(object[]))]
        object AS_GetParams(string ProviderName, ref object OwnerData);
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmUlgpaWCF/AS_RowRequest", ReplyAction="http://kactus/IKNmUlgpaWCF/AS_RowRequestResponse")]
        [global::System.ServiceModel.ServiceKnownType(typeof(object[]))]
        object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData);
        
        [global::System.ServiceModel.ServiceKnownType(typeof(object[]))]
        [global::System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmUlgpaWCF/AS_Execute", ReplyAction="http://kactus/IKNmUlgpaWCF/AS_ExecuteResponse")]
        void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData);
        
        /// <summary>
        /// The gateway hands the returned array back as p_data_out, and its reconnect logic checks
        /// the int result against 1.
        /// </summary>
        [global::System.ServiceModel.ServiceKnownType(typeof(object[]))]
        [global::System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmUlgpaWCF/ProgramLogin", ReplyAction="http://kactus/IKNmUlgpaWCF/ProgramLoginResponse")]
        int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError);
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmUlgpaWCF/Generic", ReplyAction="http://kactus/IKNmUlgpaWCF/GenericResponse")]
        [global::System.ServiceModel.ServiceKnownType(typeof(object[]))]
        int Generic(object[] pDataIN, out object[] pDataOUT);
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmUlgpaWCF/BuscarFechaServidor", ReplyAction="http://kactus/IKNmUlgpaWCF/BuscarFechaServidorResponse")]
        System.DateTime BuscarFechaServidor();
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmUlgpaWCF/ActualizarSalidas", ReplyAction="http://kactus/IKNmUlgpaWCF/ActualizarSalidasResponse")]
        void ActualizarSalidas(string pStCodProg);

        [global::System.ServiceModel.OperationContractAttribute(Action = "http://kactus/IKNmUlgpaWCF/BuscarPathProgramaArreglo", ReplyAction = "http://kactus/IKNmUlgpaWCF/BuscarPathProgramaArregloResponse")]
        [global::System.ServiceModel.ServiceKnownType(typeof(object[]))]
        void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT);
        
        [global::System.ServiceModel.ServiceKnownType(typeof(object[]))]
        [global::System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmUlgpaWCF/GenerarRMT", ReplyAction="http://kactus/IKNmUlgpaWCF/GenerarRMTResponse")]
        int GenerarRMT(object[] pDataIN);
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmUlgpaWCF/AsignaEmpresa", ReplyAction="http://kactus/IKNmUlgpaWCF/AsignaEmpresaResponse")]
        [global::System.ServiceModel.ServiceKnownType(typeof(object[]))]
        void AsignaEmpresa(object[] pDataIN);
        
        /// <summary>
        /// The result code, output array and error text all come from the server; the gateway
        /// retries this call once after a reconnect.
        /// </summary>
        [global::System.ServiceModel.ServiceKnownType(typeof(object[]))]
        [global::System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmUlgpaWCF/EjecutarSQL", ReplyAction="http://kactus/IKNmUlgpaWCF/EjecutarSQLResponse")]
        int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError);
    }
}
