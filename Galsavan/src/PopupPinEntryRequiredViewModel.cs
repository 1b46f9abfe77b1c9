using System;
using ObnoNix.Models;
using GalsavanData.Ti;
using GalsavanData.Ti.Enums;
using ZalvoVel.Threading;

namespace Galsavan;

/// <summary>
/// Polls the card terminal once per second while the user enters a PIN, and closes itself 10 s
/// after success or about 70 s after a timeout.
/// </summary>
public sealed class PopupPinEntryRequiredViewModel : ViewModelBase
{
    private const int CloseDialogAfterSuccessInSeconds = 10;
    private const int CloseDialogAfterErrorOrNoInteractionInSeconds = 60;

    /// <summary>
    /// Set by StopCheck and read by the polling thread as its exit condition.
    /// </summary>
    private bool _isWindowClosed;

    private System.Threading.Thread _checkThread;

    /// <summary>
    /// Marks when a final state was reached, either success or timeout, and starts the close
    /// countdown; it is set only once per success.
    /// </summary>
    private DateTime? _foundTimestamp;

    public PopupPinEntryRequired View { get; private set; }

    private string _CardHintText;
    public string CardHintText
    {
        get { return _CardHintText; }
        set { Set(ref _CardHintText, value); }
    }

    private bool _PinEntrySuccess;
		
    public bool PinEntrySuccessful
    {
        get { return _PinEntrySuccess; }
        set { Set(ref _PinEntrySuccess, value); }
    }

    private string _StatusIcon;
    public string StatusIcon
    {
        get { return _StatusIcon; }
        set { Set(ref _StatusIcon, value); }
    }

    public TiCardType CardType { get; set; }

    public string CardHandle { get; set; }

    public bool IsPinActivation { get; set; }

    public PopupPinEntryRequiredViewModel(PopupPinEntryRequired view, TiCardType cardType, string cardHandle, bool isPinActivation)
    {
        View = view;

        CardType = cardType;
        CardHandle = cardHandle;
        IsPinActivation = isPinActivation;

        var cardTypeText = GetCardTypeText(cardType);

        CardHintText = $"Die Eingabe einer PIN für den {cardTypeText} ist am Kartenterminal notwendig.\r\n\r\nBitte folgen Sie den Anweisungen auf dem Bildschirm Ihres Kartenterminals.";
    }

    private string GetCardTypeText(TiCardType cardType)
    {
        switch (cardType)
        {
            case TiCardType.Hba:
                return "HBA (elektronischer Heilberufsausweis)";
            case TiCardType.Smcb:
                return "SMC-B (elektronischer Praxis- oder Institutionsausweis)";
            default:
                // Card types without a fixed text fall back to the enum name.
                return cardType.ToString();
        }
    }

    /// <summary>
    /// Runs the poll on a background thread at below-normal priority; the view must call StopCheck
    /// when it closes.
    /// </summary>
    public void StartCheck()
    {
        _checkThread = ThreadFactory.StartThread(() =>
        {
            DateTime initTimestamp = DateTime.Now;

            bool isSuccess = false;

            while (!_isWindowClosed)
            {
                try
                {
                    ValbeRia.Logging.Log.Write(ValbeRia.Logging.LogEntrySeverity.Information, ValbeRia.Logging.LogEntrySource.Ti, ValbeRia.Logging.LogEntryType.Debug,
                        $"cardType: {CardType} cardHandle: {CardHandle} IsPinActivation: {IsPinActivation}");

                    // In PIN activation mode, verification runs only while the card reports
                    // Required. Otherwise only an HBA is checked, by activating comfort signature;
                    // other card types never succeed.
                    if (IsPinActivation)
                    {
                        var cardStatus = Ti.GetPinStateByCardHandleAndCardType(CardHandle, CardType);

                        if (cardStatus == TiPinStatus.Required)
                        {
                            isSuccess = Ti.VerifyPinByByType(CardHandle, CardType) == TiPinOperationResult.Success;
                        }
                    }
                    else
                    {
                        if (CardType == TiCardType.Hba)
                        {
                            var response = Ti.ActivateComfortSignature(CardHandle);
                            // A null response counts as not active.
                            isSuccess = response?.Active ?? false;
                        }
                    }

                    // isSuccess is never reset, so after one success every later iteration also
                    // reports success.
                    if (isSuccess)
                    {
                        StatusIcon = "PinSuccess";
                        CardHintText = "PIN-Eingabe erfolgreich. Dialog wird automatisch geschlossen.";

                        if (_foundTimestamp == null)
                        {
                            _foundTimestamp = DateTime.Now;
                        }
                    }
                }
                catch
                {
                    //ignore
                }

                // After the close delay, Close is dispatched again on every iteration until
                // StopCheck ends the loop.
                if (_foundTimestamp != null && DateTime.Now - _foundTimestamp.Value > TimeSpan.FromSeconds(CloseDialogAfterSuccessInSeconds))
                {
                    View.Dispatch(() =>
                    {
                        View.Close();
                    });
                }

                // Timeout example: with nothing found after 60 s, the error state is shown, and it
                // closes 10 s later through the success-delay check, about 70 s in total.
                if ((DateTime.Now - initTimestamp).TotalSeconds > CloseDialogAfterErrorOrNoInteractionInSeconds && _foundTimestamp == null)
                {
                    StatusIcon = "PinError";
                    CardHintText = "Fehler bei der PIN-Eingabe. Dialog wird automatisch geschlossen.";
                    _foundTimestamp = DateTime.Now;
                }

                // One-second poll interval; it also sets the resolution of both timeouts.
                System.Threading.Thread.Sleep(1000);
            }

            // Reached only when the loop ends because the window was closed.
            View.Dispatch(() =>
            {
                View.Close();
            });
        }, App.HandleException, priority: System.Threading.ThreadPriority.BelowNormal);
    }

    /// <summary>
    /// Sets the exit flag; the thread ends after its current iteration (Thread.Abort is not
    /// supported on .NET).
    /// </summary>
    public void StopCheck()
    {
        _isWindowClosed = true;
        _checkThread = null;
    }

}
