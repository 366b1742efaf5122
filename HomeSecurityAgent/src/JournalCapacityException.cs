/*
 * Exception that carries no message or data and is told apart by its type alone.
 */
namespace HomeSecurity.Agent;

public sealed class JournalCapacityException:Exception
{
 public JournalCapacityException(){}
}
