/*
 * Declares the delegate types for data-send and data-received events, each taking a sender and
 * typed event arguments.
 */
namespace GalbeTo
{
	#pragma warning disable 693
    public delegate void DataSendEventHandler( object sender, DataSendEventArgs args );
    public delegate void DataRecievedEventHandler( object sender, DataRecievedEventArgs args );
}
