using System.Threading.Tasks;
using GaldaLor.Core.Crm;
using GaldaLor.Core.Signing;

namespace GaldaLor.App.Crm;

public sealed partial class SignJobRunner
{
    /// <summary>
    /// İşi başsız imzalar (UI iş parçacığı dışında). Kart PIN isterse kullanıcıya sorulur ve aynı
    /// PIN'le yeniden denenir; "hatırla" seçildiyse PIN, kart kabul ettikten sonra kaydedilir.
    /// Yanıt gelmezse <c>pin_required</c>, yanlış PIN'de uyarıyla yeniden sorulur, kilitli PIN
    /// <c>pin_locked</c>, kart yoksa <c>card_not_found</c>.
    /// </summary>
    private async Task<HeadlessSigner.Result> SignWithPinFlowAsync(Job job, byte[] pdf)
    {
        var data = job.Data;
        PinEntry? entry = null;
        while (true)
        {
            string? warning;
            try
            {
                var pin = entry?.Pin;
                var result = await Task.Run(() => HeadlessSigner.Sign(pdf, data.Reason ?? "", data.Location ?? "",
                    data.Visible, data.Tsa, data.Thumbprint, pin));
                if (entry is { Remember: true })
                {
                    PinStore.Save(entry.Pin);
                    _log?.Invoke($"[is {data.JobId}] PIN kaydedildi.");
                }
                return result;
            }
            catch (PinRequiredException ex)
            {
                warning = ex.Message;
            }
            catch (SmartCardPinException ex) when (ex.Locked)
            {
                throw new JobFailedException(WsErrorCodes.PinLocked, ex.Message);
            }
            catch (SmartCardPinException ex) when (ex.Incorrect)
            {
                warning = "PIN yanlış. Dikkat: üst üste yanlış girişler kartı kilitler.";
            }
            catch (CardNotFoundException ex)
            {
                throw new JobFailedException(WsErrorCodes.CardNotFound, ex.Message);
            }

            _log?.Invoke($"[is {data.JobId}] PIN isteniyor: {warning}");
            entry = await PromptPinAsync(GetCardDisplayName(), warning, job.PinPromptTimeoutSeconds ?? 0);
            if (entry is null)
                throw new JobFailedException(WsErrorCodes.PinRequired, "PIN girilmedi; imza yapılamadı.");
        }
    }
}
