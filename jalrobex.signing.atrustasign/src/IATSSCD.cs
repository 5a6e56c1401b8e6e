using System;
using System.ServiceModel;

namespace jalrobex.ifPOS.v0
{
    /// <summary>
    /// WCF contract of a signature creation device for the Austrian RKSV, served by atrustasign.
    /// Each operation is offered plainly and as a Begin/End pair.
    /// </summary>
    [ServiceContract]
    public interface IATSSCD
    {
        [OperationContract]
        byte[] Certificate();

        [OperationContract(AsyncPattern = true)]
        IAsyncResult BeginCertificate(AsyncCallback callback, object state);

        byte[] EndCertificate(IAsyncResult result);

        [OperationContract]
        string ZDA();

        [OperationContract(AsyncPattern = true)]
        IAsyncResult BeginZDA(AsyncCallback callback, object state);

        string EndZDA(IAsyncResult result);

        [OperationContract]
        byte[] Sign(byte[] data);

        [OperationContract(AsyncPattern = true)]
        IAsyncResult BeginSign(byte[] data, AsyncCallback callback, object state);

        byte[] EndSign(IAsyncResult result);

        [OperationContract]
        string Echo(string message);

        [OperationContract(AsyncPattern = true)]
        IAsyncResult BeginEcho(string message, AsyncCallback callback, object state);

        string EndEcho(IAsyncResult result);
    }
}
