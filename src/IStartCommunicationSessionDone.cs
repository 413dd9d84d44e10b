namespace Ixvera.IFace.Eii
{
#pragma warning disable 1591
    #region Interfaces

	///<summary>
    ///<para><c>A kind of Callback (from server to client) to terminate the start of the
    ///communication.</c></para>               
	///</summary>
    public interface IStartCommunicationSessionDone
    {
        #region Interface Functions

#pragma warning restore 1591
		///<summary>
        ///<para><c>The client will activate this method once the server
        ///has signaled that the communication is possible.</c></para>
		///</summary>
		///<param name="versionOk">In - If true then the versionCheck<c> </c>was successful.</param>
        void SignalDone(bool versionOk);

        #endregion
    }

	#endregion
}
