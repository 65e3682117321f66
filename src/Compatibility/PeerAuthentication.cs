/*
 * Defines the errors raised when a peer refuses or cannot complete authentication, and the numeric
 * hint that describes which authentication modes a peer offers. PeerLoginException turns a peer's
 * reason string into a localized user-facing message, with a generic text for any reason it does
 * not recognize. PeerAuthenticationHints packs two flags into a bit field and reads it back from a
 * received challenge, rejecting out-of-range values.
 */
using System.IO;

namespace SoldeLin.Compatibility;

public sealed class AuthenticatorException:IOException
{
    public AuthenticatorException(string message):base(message){}
}

public sealed class PeerLoginException:IOException
{
    public const string PasswordThrottled="Password temporarily blocked; owner approval required";
    public const string Capacity="Connection limit reached";
    public const string ApprovalBusy="Another connection is awaiting approval";
    public const string ApprovalUnavailable="Local approval is unavailable";
    public const string FileAccess="No permission of file transfer";
    public const string Unavailable="Host temporarily unavailable";
    /// <summary>
    /// The base message is the translated text, not the raw reason, so callers that need the reason
    /// must match it before constructing the exception.
    /// </summary>
    public PeerLoginException(string reason):base(Describe(reason)){}
    /// <summary>
    /// Reasons are matched by exact, case-sensitive string equality against the constants and two
    /// literal texts.
    /// </summary>
    static string Describe(string reason)=>reason switch
    {
        PasswordThrottled=>
            "Проверка пароля временно заблокирована после неудачных попыток. Попросите владельца подтвердить этот запрос на удалённом устройстве или повторите подключение через 10 минут.",
        "Relay request rejected"=>
            "Реле не смогло открыть ещё одно соединение. Повторите подключение или завершите один из открытых сеансов.",
        Capacity=>
            "На удалённом устройстве достигнут предел одновременных сеансов. Завершите один из них и повторите подключение.",
        ApprovalBusy=>
            "Владелец устройства подтверждает другое подключение. Дождитесь ответа и повторите попытку.",
        ApprovalUnavailable=>
            "Владелец пока не может подтвердить подключение. Попросите его открыть РуЭкран на удалённом устройстве.",
        FileAccess=>
            "На удалённом устройстве передача файлов отключена или доступна только после входа в Windows.",
        Unavailable=>
            "РуЭкран на удалённом устройстве временно не принимает подключения. Повторите попытку через несколько секунд.",
        "No common video codec. Update SoldeLin."=>
            "У устройств нет общего видеокодека. Обновите РуЭкран на обоих устройствах.",
        _=>"Подключение отклонено на удалённом устройстве."
    };
}

public static class PeerAuthenticationHints
{
    public const int Field=1001;

    /// <summary>
    /// Bit 1 is always set as a marker, bit 2 means a permanent password and bit 4 owner approval;
    /// for example Encode(true,false) gives 1|2 = 3.
    /// </summary>
    public static ulong Encode(bool permanentPassword,bool ownerApproval)
        =>1UL|(permanentPassword?2UL:0UL)|(ownerApproval?4UL:0UL);

    /// <summary>
    /// Returns null when the challenge has no hint field, so older peers without it remain
    /// acceptable.
    /// </summary>
    public static int? Read(Wire.Reader challenge)
    {
        if(!challenge.Has(Field)){return null;}
        challenge.Unique(Field,0);
        ulong bits=challenge.Number(Field);
        // Only 1, 3, 5 and 7 pass: the marker bit must be set and no bit above 4 may be present.
        if((bits&1)==0||bits>7){throw new InvalidDataException("Peer authentication mode");}
        return (int)bits;
    }
}
