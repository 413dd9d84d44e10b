namespace Ixvera.IFace.Eii
{


    #region Interfaces

	///<summary>
    ///<para><c>The entry point to the Eii Server interface.</c></para>               
	///</summary>
    public interface IEngineInformationInterface
    {
        #region Interface Functions

		///<summary>
        ///<para><c>Returns a server interface to use for communicationwith the engine.</c></para>
		///</summary>
		///<param name="client">In - The name of the client. 
		///<para><c>Obsolete parameter name that should only be used in engine with Plt (Eii based on BJS MQ).</c></para>
		/// </param>
        IEngineInformationServer GetEngineInformationServer(string client);

        #endregion
    }

	#endregion
}
