namespace Ixvera.IFace.Eii
{

#pragma warning disable 1591
    #region Interfaces

	///<summary>
    ///<para><c>A kind of Callback (from server to client) to terminate the stop of the
    ///communication.</c></para>               
	///</summary>
    public interface IStopCommunicationSessionDone
    {
        #region Interface Functions

#pragma warning restore 1591
		///<summary>
        ///<para><c>The client will activate this method once the server
        ///has signaled that it has started it asynchronous job of sending
        ///the stop session to the other client (hw/hmi) and closing down.</c></para>
		///</summary>
        void SignalDone();

        #endregion
    }

	#endregion
}
