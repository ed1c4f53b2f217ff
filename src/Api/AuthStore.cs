using SolveLin.Core.Storage;

namespace SolveLin.Core.Api;

public enum AuthPhase { Restoring, SignedOut, SignedIn, Local }

/// <summary>
/// Session de l'espace pro. Une instance par application ; notifie
/// <see cref="Changed"/> à chaque transition pour que les vues se mettent à
/// jour sans abonnement individuel à chaque écran.
/// </summary>
public class AuthStore
{
    private const string UserKey = "espacePro.user";
    private const string ModeKey = "app.mode";

    private readonly ApiClient _api = new();

    public AuthPhase Phase { get; private set; } = AuthPhase.Restoring;

    /// <summary>Vide tant qu'aucune session n'est établie.</summary>
    public ProUser? User { get; private set; }

    /// <summary>Vrai quand l'utilisateur est connu mais que l'API n'a pas pu être jointe.</summary>
    public bool Offline { get; private set; }

    /// <summary>
    /// Vrai quand on est revenu à l'écran de connexion depuis le mode hors-ligne
    /// (<see cref="LeaveLocal"/>).
    /// </summary>
    public bool CameFromLocal { get; private set; }

    public event Action? Changed;

    private static bool IsLocalMode
    {
        get => Preferences.GetString(ModeKey) == "local";
        // Storing null rather than another value removes the mode, so any value other than "local"
        // reads as not being in local mode.
        set => Preferences.Set(ModeKey, value ? "local" : null);
    }

    /// <summary>Restaure la session enregistrée sur ce poste.</summary>
    public async Task Restore()
    {
        // Local mode is checked first, so a saved token is neither read nor sent while the app is
        // in local mode.
        if (IsLocalMode)
        {
            SetPhase(AuthPhase.Local);
            return;
        }

        var token = TokenStore.Read();
        if (token is null)
        {
            SetPhase(AuthPhase.SignedOut);
            return;
        }

        // The cached profile is loaded before the API call so that the offline fallback below has
        // an account to keep showing when the network fails.
        User = CachedUser;
        try
        {
            Apply(await _api.Me(token));
        }
        catch (ApiException ex) when (ex.Kind == ApiErrorKind.Unauthorized)
        {
            ClearSession();
        }
        catch (Exception)
        {
            // Pas de réseau : avec un compte en cache, on continue hors connexion ;
            // sinon on repasse par l'écran de connexion.
            if (User is not null)
            {
                Offline = true;
                SetPhase(AuthPhase.SignedIn);
                return;
            }

            SetPhase(AuthPhase.SignedOut);
        }
    }

    /// <summary>Nouvelle tentative de connexion après une erreur réseau.</summary>
    public async Task Retry()
    {
        // Retry only acts after a network fallback; in every other phase it does nothing.
        if (Offline)
            await Restore();
    }

    /// <summary>Continue en mode hors-ligne : aucun jeton, aucun appel — pour qui n'a pas d'identifiants.</summary>
    public void StartLocal()
    {
        IsLocalMode = true;
        CameFromLocal = false;
        SetPhase(AuthPhase.Local);
    }

    /// <summary>Repasse du mode hors-ligne à l'écran de connexion.</summary>
    public void LeaveLocal()
    {
        IsLocalMode = false;
        CameFromLocal = true;
        SetPhase(AuthPhase.SignedOut);
    }

    /// <summary>Efface le repère « on est arrivé depuis le hors-ligne ».</summary>
    public void ClearCameFromLocal() => CameFromLocal = false;

    public async Task Login(string email, string password)
    {
        // The machine name lets the server tell this workstation's session apart from the user's
        // other sessions.
        var deviceName = $"RALSARIO+ Windows — {System.Environment.MachineName}";
        var (token, user) = await _api.Login(email.Trim(), password, deviceName);
        // The token is saved before Apply raises Changed, so listeners that react to SignedIn can
        // already read it.
        TokenStore.Save(token);
        Apply(user);
    }

    public async Task Logout()
    {
        var token = TokenStore.Read();
        if (token is not null)
            await _api.Logout(token);
        ClearSession();
    }

    /// <summary>Le jeton a été refusé en cours de route : la session est close.</summary>
    public void SessionExpired() => ClearSession();

    public void UpdateUser(ProUser user) => Apply(user);

    /// <summary>
    /// Every successful response also refreshes the cached profile, which keeps the offline
    /// fallback in step with the server.
    /// </summary>
    private void Apply(ProUser user)
    {
        User = user;
        Offline = false;
        CachedUser = user;
        SetPhase(AuthPhase.SignedIn);
    }

    /// <summary>
    /// The token and cached profile are cleared before the phase changes, so listeners never see
    /// SignedOut while credentials remain on disk.
    /// </summary>
    private void ClearSession()
    {
        TokenStore.Delete();
        CachedUser = null;
        User = null;
        Offline = false;
        SetPhase(AuthPhase.SignedOut);
    }

    /// <summary>
    /// Changed fires on every call, even when the phase is unchanged, because User or Offline may
    /// have changed.
    /// </summary>
    private void SetPhase(AuthPhase phase)
    {
        Phase = phase;
        Changed?.Invoke();
    }

    /// <summary>Dernier compte connu — le profil affiché hors-ligne, sans attendre l'API.</summary>
    private static ProUser? CachedUser
    {
        get => Preferences.Get<ProUser>(UserKey);
        set => Preferences.Set(UserKey, value);
    }
}
