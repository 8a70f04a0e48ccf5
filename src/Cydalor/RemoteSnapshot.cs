/*
 * The server's whole state of one account as last applied: the /api/events reply.
 */
namespace Cydalor
{
 public class RemoteSnapshot:Batch{}
}
