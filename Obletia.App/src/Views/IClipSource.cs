using System.Threading.Tasks;

namespace Obletia.App.Views;

/// <summary>What <see cref="ChatClipboard"/> reads: the formats on offer and the value of one.
/// The real clipboard stands behind it in the app; tests can fake it.</summary>
public interface IClipSource
{
    Task<string[]> FormatsAsync();

    Task<object?> GetAsync(string format);
}
