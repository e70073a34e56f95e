using System;
using System.CodeDom.Compiler;
using System.ServiceModel;

namespace KNmDisfaBD.ServiceReference
{
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [ServiceContract(Namespace = "http://valrevia", ConfigurationName = "ServiceReference.IKNmDisfaWCF", SessionMode = SessionMode.Required)]
    public interface IKNmDisfaWCF
    {
        [OperationContract(Action = "http://valrevia/IKNmDisfaWCF/AS_ApplyUpdates", ReplyAction = "http://valrevia/IKNmDisfaWCF/AS_ApplyUpdatesResponse")]
        [ServiceKnownType(typeof(object[]))]
        object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData);

        [OperationContract(Action = "http://valrevia/IKNmDisfaWCF/AS_GetRecords", ReplyAction = "http://valrevia/IKNmDisfaWCF/AS_GetRecordsResponse")]
        [ServiceKnownType(typeof(object[]))]
        object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData);

        [OperationContract(Action = "http://valrevia/IKNmDisfaWCF/AS_DataRequest", ReplyAction = "http://valrevia/IKNmDisfaWCF/AS_DataRequestResponse")]
        [ServiceKnownType(typeof(object[]))]
        object AS_DataRequest(string ProviderName, object[] Data);

        [OperationContract(Action = "http://valrevia/IKNmDisfaWCF/AS_GetProviderNames", ReplyAction = "http://valrevia/IKNmDisfaWCF/AS_GetProviderNamesResponse")]
        object AS_GetProviderNames();

        [OperationContract(Action = "http://valrevia/IKNmDisfaWCF/AS_GetParams", ReplyAction = "http://valrevia/IKNmDisfaWCF/AS_GetParamsResponse")]
        [ServiceKnownType(typeof(object[]))]
        object AS_GetParams(string ProviderName, ref object OwnerData);

        [OperationContract(Action = "http://valrevia/IKNmDisfaWCF/AS_RowRequest", ReplyAction = "http://valrevia/IKNmDisfaWCF/AS_RowRequestResponse")]
        [ServiceKnownType(typeof(object[]))]
        object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData);

        [OperationContract(Action = "http://valrevia/IKNmDisfaWCF/AS_Execute", ReplyAction = "http://valrevia/IKNmDisfaWCF/AS_ExecuteResponse")]
        [ServiceKnownType(typeof(object[]))]
        void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData);

        [OperationContract(Action = "http://valrevia/IKNmDisfaWCF/ProgramLogin", ReplyAction = "http://valrevia/IKNmDisfaWCF/ProgramLoginResponse")]
        [ServiceKnownType(typeof(object[]))]
        int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError);

        [OperationContract(Action = "http://valrevia/IKNmDisfaWCF/Generic", ReplyAction = "http://valrevia/IKNmDisfaWCF/GenericResponse")]
        [ServiceKnownType(typeof(object[]))]
        int Generic(object[] pDataIN, out object[] pDataOUT);

        [OperationContract(Action = "http://valrevia/IKNmDisfaWCF/BuscarFechaServidor", ReplyAction = "http://valrevia/IKNmDisfaWCF/BuscarFechaServidorResponse")]
        DateTime BuscarFechaServidor();

        [OperationContract(Action = "http://valrevia/IKNmDisfaWCF/ActualizarSalidas", ReplyAction = "http://valrevia/IKNmDisfaWCF/ActualizarSalidasResponse")]
        void ActualizarSalidas(string pStCodProg);

        [OperationContract(Action = "http://valrevia/IKNmDisfaWCF/BuscarPathProgramaArreglo", ReplyAction = "http://valrevia/IKNmDisfaWCF/BuscarPathProgramaArregloResponse")]
        [ServiceKnownType(typeof(object[]))]
        void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT);

        [OperationContract(Action = "http://valrevia/IKNmDisfaWCF/GenerarRMT", ReplyAction = "http://valrevia/IKNmDisfaWCF/GenerarRMTResponse")]
        [ServiceKnownType(typeof(object[]))]
        int GenerarRMT(object[] pDataIN);

        [OperationContract(Action = "http://valrevia/IKNmDisfaWCF/AsignaEmpresa", ReplyAction = "http://valrevia/IKNmDisfaWCF/AsignaEmpresaResponse")]
        [ServiceKnownType(typeof(object[]))]
        void AsignaEmpresa(object[] pDataIN);

        [OperationContract(Action = "http://valrevia/IKNmDisfaWCF/EjecutarSQL", ReplyAction = "http://valrevia/IKNmDisfaWCF/EjecutarSQLResponse")]
        [ServiceKnownType(typeof(object[]))]
        int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError);
    }
}
