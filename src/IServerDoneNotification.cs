namespace Ixvera.IFace.Eii
{

    #region Interfaces

	///<summary>
    ///<para><c>A kind of Callback (from server to client) to terminate each action in the
    ///configure and unconfigure methods.</c></para>               
	///</summary>
    public interface IServerDoneNotification
    {
        #region Interface Functions

		///<summary>
        ///<para><c>The client will activate this method once the server
        ///has signaled that it has started it asynchronous job running
        ///in either the configure or the unconfigure method.</c></para>
		///</summary>
        void SignalDone();

        #endregion
    }

	#endregion
}
