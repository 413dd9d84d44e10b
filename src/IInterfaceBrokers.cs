using Ixvera.Proglibs.Ipc2;

namespace Ixvera.IFace.Eii
{
    #region Interfaces

	///<summary>
    ///<para><c>Automatically generated interface for access to brokers
    ///providing <code>Stub</code> and <code>Proxy</code> instances.</c></para>               
	///</summary>
    public interface IInterfaceBrokers
    {
        #region Interface Functions

		///<summary>
        ///<para><c>Access to broker providing <code>Stub</code> and <code>Proxy</code> instances
        ///for the <c>Eii</c> interface.</c></para>
        ///<para><c>For backwards compatibility.</c></para>
        ///<para><c>Callback and notification interfaces</c></para>
		///</summary>
        InterfaceBroker Eii { get; }

        #endregion
    }

	#endregion
}
