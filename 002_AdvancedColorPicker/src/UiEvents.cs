/*
 * Holds one process-wide set of events; each On... method raises its event through the
 * null-conditional invoke, so raising an event with no subscribers does nothing. Handlers run
 * synchronously on the raising thread, and a handler that throws stops the handlers after it and
 * passes the exception to the raiser.
 */
using System;
using AltTesterDesktop.Operations.Runtime;
using Nornenor.ZalviBex.Server;

/// <summary>
/// The desktop's event hub: the scripts subscribe here, and the class whose work produces an event
/// raises it through the matching On... method.
/// </summary>
public class UiEvents
{
    /// <summary>
    /// It is created once, at type initialisation, so subscriptions last for the whole process.
    /// </summary>
    public static UiEvents Instance { get; } = new UiEvents();

    public event Action<LicenseType> SubscriptionStatusChanged;
    public event Action<bool> TermsAndConditionsAccepted;
    public event Action AltTesterFilesPathChanged;
    public event Action<ConnectionLostReason> ConnectionLost;
    public event Action ServerCertificateChanged;
    public event Action<bool> LicenseAdded;
    public event Action ThemeChanged;
    public event Action<bool> ConnectionPageDisplayed;
    public event Action NewsStatusUpdated;
    public event Action<GameEngine> GameEngineReceived;
    public event Action<LicenseType> LicenseActivated;
    /// <summary>
    /// Tracker subscribes to this in its constructor and sends nothing until it reports true.
    /// </summary>
    public event Action<bool> TrackingStatusChanged;

    public void OnSubscriptionStatusChanged(LicenseType licenseType) => SubscriptionStatusChanged?.Invoke(licenseType);
    public void OnTermsAndConditionsAccepted(bool accepted) => TermsAndConditionsAccepted?.Invoke(accepted);
    public void OnAltTesterFilesPathChanged() => AltTesterFilesPathChanged?.Invoke();
    public void OnConnectionLost(ConnectionLostReason reason) => ConnectionLost?.Invoke(reason);
    public void OnServerCertificateChanged() => ServerCertificateChanged?.Invoke();
    public void OnLicenseAdded(bool added) => LicenseAdded?.Invoke(added);
    public void OnThemeChanged() => ThemeChanged?.Invoke();
    public void OnConnectionPageDisplayed(bool displayed) => ConnectionPageDisplayed?.Invoke(displayed);
    public void OnNewsStatusUpdated() => NewsStatusUpdated?.Invoke();
    public void OnGameEngineReceived(GameEngine gameEngine) => GameEngineReceived?.Invoke(gameEngine);
    public void OnLicenseActivated(LicenseType licenseType) => LicenseActivated?.Invoke(licenseType);
    public void OnTrackingStatusChanged(bool enabled) => TrackingStatusChanged?.Invoke(enabled);
}
