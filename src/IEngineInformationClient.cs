using System.Collections.Generic;

namespace Ixvera.IFace.Eii
{

#pragma warning disable 1591
    #region Interfaces

	///<summary>
    ///<para><c>The information of the engine will be possible to receive by all
    ///client applications. Also actions can be transfered to clients also,
    ///so the clients can take action to the configuration that are otherwhise
    ///handled in the Eii itself.</c></para>               
	///</summary>
    public interface IEngineInformationClient
    {
        #region Interface Functions

#pragma warning restore 1591
		///<summary>
        ///<para><c>Called when client has been connected to the server and
        ///the connection is ready to use.</c></para>
		///</summary>
        void Connected();

        ///<summary>
        ///<para><c>Called when a client has lost connection with the server
        ///and the connection is not usable anymore.</c></para>
		///</summary>
        void Disconnected();

        ///<summary>
        ///<para><c>Called when the server needs to activate actions in the
        ///client. These actions are taken from during the client's configure
        ///phase.</c></para>
		///</summary>
        void ExecuteConfigureActions(IClientDoneNotification onDone);

        ///<summary>
        ///<para><c>Called when the server needs to activate actions in the
        ///client. These actions are taken from during the client's unconfigure
        ///phase.</c></para>
		///</summary>
        void ExecuteUnconfigureActions(IClientDoneNotification onDone);

        ///<summary>
        ///<para><c>Called when the server needs to activate actions in the
        ///client. This will normally be taken care of by the server's element
        ///framework (in the Eii).</c></para>
		///</summary>
        void EngineInformationUpdate(string item, List<int> values);

        ///<summary>
        ///<para><c>Called when the server needs to activate actions in the
        ///client. This will normally be taken care of by the server's element
        ///framework (in the Eii).</c></para>
		///</summary>
        void EngineStateUpdate(EngineState state);

        #endregion
    }

	#endregion
}
