namespace Ixvera.IFace.Eii
{

#pragma warning disable 1591
    #region Interfaces

	///<summary>
    ///<para><c>A kind of Callback (from client to server) to terminate each action in the
    ///configure and unconfigure actions.</c></para>               
	///</summary>
    public interface IClientDoneNotification
    {
        #region Interface Functions

#pragma warning restore 1591
		///<summary>
        ///<para><c>The server will activate this method once the client
        ///has signaled that it has started it asynchronous job running
        ///in the execute actions of the configure and unconfigure methods.</c></para>
		///</summary>
        void SignalDone();

        #endregion
    }

	#endregion
}
