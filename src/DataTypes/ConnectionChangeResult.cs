/*
 * One connection change: the new status, its result code, and retry progress. ToString writes all
 * four on one line.
 */
namespace Bradenix.DataTypes
{
	public class ConnectionChangeResult
	{
		public ConnectionStatus Status { get; set; }
		public ConnectionResultCode Reason { get; set; }
		public int RetryCount { get; set; }
		public bool IsNextRetryScheduled { get; set; }
		public override string ToString() => $"ConnectionResultChange Status: {Status}; Reason: {Reason}; RetryCount: {RetryCount}; IsNextRetryScheduled: {IsNextRetryScheduled}.";
	}
}
