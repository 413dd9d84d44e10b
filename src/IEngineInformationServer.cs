using System.Collections.Generic;

namespace Ixvera.IFace.Eii
{


    #region Interfaces

	///<summary>
    ///<para><c>The Eii Hardware Interface, none is asynchronous!
    ///There will never be asyncronous responses sent from the server to the client in the Eii,
    ///this assumption can be used during the whole interface along with the rest of communication stack. </c></para>               
	///</summary>
    public interface IEngineInformationServer
    {
        #region Interface Functions

		///<summary>
        ///<para><c>Registers a client to receive callbacks from the server.</c></para>
		///</summary>
		///<param name="client">In - Interface towards client. </param>
        void RegisterClient(IEngineInformationClient client);

		///<summary>
        ///<para><c>Tell the server to start a communication session (version check)
        ///with the caller client. If the client is not registered before the call, no
        ///communication session will be setup.</c></para>
		///</summary>
		///<param name="version">In - The clients component version, from frozen file environment_version.h.</param>
		///<param name="release">In - The clients component release, from frozen file environment_version.h.</param>
		///<param name="level">In - The clients component level, from frozen file environment_version.h.</param>
		///<param name="patch">In - The clients component patch, from frozen file environment_version.h.</param>
		///<param name="versionCheckEnabled">In - <c> </c></param>
		///<param name="onDone">In - Callback function for when the method is done. </param>
        void StartCommunicationSession(int version, int release, int level, int patch, bool versionCheckEnabled, IStartCommunicationSessionDone onDone);

		///<summary>
        ///<para><c>Tell the server to shut down and close its communication session
        ///with the caller client.</c></para>
		///</summary>
		///<param name="onDone">In - Callback function for when the method is done. </param>
        void StopCommunicationSession(IStopCommunicationSessionDone onDone);

		///<summary>
        ///<para><c>Start configuration of an engine.</c></para>
		///</summary>
		///<param name="onDone">In - Callback function for when the method is done. </param>
        void ConfigureEngine(IServerDoneNotification onDone);

		///<summary>
        ///<para><c>Start unconfiguration of an engine.</c></para>
		///</summary>
		///<param name="onDone">In - Callback function for when the method is done. </param>
        void UnconfigureEngine(IServerDoneNotification onDone);

		///<summary>
        ///<para><c>Set the value of an item in the Eii.</c></para>
		///</summary>
		///<param name="item">In - The name of the item to update. </param>
		///<param name="value">In - The values to set on the item.</param>
        void SetInformatonItemValue(string item, List<int> value);

		///<summary>
        ///<para><c>Set the engine in a mode.</c></para>
		///</summary>
		///<param name="state">In - The engine state. </param>
        void SetEngineState(EngineState state);
        #endregion
    }

	#endregion
}
