using System.Threading.Tasks;

namespace GaldaLor.App;

/// <summary>Kullanıcıya sorulan istemler: kart PIN'i ve sunucu eşleşme onayı.</summary>
public interface IUiPrompts
{
    Task<PinEntry?> AskPinAsync(string certificateName, string? warning = null, string? okText = null, int timeoutSeconds = 0);

    Task<(bool approved, bool timedOut)> AskPairAsync(string requesterName, string? replacingHost);
}
