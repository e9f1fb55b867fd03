// Stand-in for the package EventAggregator.Blazor (not served here): only the handler interface that
// the module implements. The Elvavex event bus (IScopedEventBus) delivers messages to it.
namespace EventAggregator.Blazor;

public interface IHandle<T>
{
    Task HandleAsync(T message);
}
