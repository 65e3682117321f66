/*
 * Holds proxy settings, checks them and, for manual mode, builds the proxy URI. Validate throws
 * ArgumentException with a user-facing message.
 */
using System;

namespace SoldeLin.Compatibility;

public sealed class ProxyOptions {
  public string Mode = "system"; // system, manual, or direct
  public string Kind = "http";   // http, https, or socks5
  public string Host = "";
  public int Port = 3128;
  public string Username = "";
  public string Password = "";
  public bool HttpsOnly;

  /// <summary>
  /// Host may be empty unless the mode is manual. A password without a username is rejected, and
  /// the username may not contain a colon.
  /// </summary>
  public void Validate() {
    if (Mode != "system" && Mode != "manual" && Mode != "direct")
      throw new ArgumentException("Выберите способ подключения.");
    if (Kind != "http" && Kind != "https" && Kind != "socks5")
      throw new ArgumentException("Выберите тип прокси.");
    if (Host == null || Host.Length > 253 ||
        Host.IndexOfAny(new[] { '\r', '\n', '\t', ' ', '/', '@', '\\' }) >= 0 ||
        (Mode == "manual" && (Host.Length == 0 ||
          Uri.CheckHostName(Host) == UriHostNameType.Unknown)) || Port < 1 ||
          Port > 65535)
      throw new ArgumentException("Укажите адрес прокси без протокола и порт от 1 до 65535.");
    if (Username == null || Password == null || Username.Length > 256 ||
        Password.Length > 1024 || Username.IndexOfAny(new[] { '\r', '\n', ':', '\0' }) >= 0 ||
        Password.IndexOfAny(new[] { '\r', '\n', '\0' }) >= 0 ||
        (Username.Length == 0 && Password.Length != 0))
      throw new ArgumentException("Проверьте логин и пароль прокси.");
    if (Kind == "socks5" && (System.Text.Encoding.UTF8.GetByteCount(Username) > 255 ||
        System.Text.Encoding.UTF8.GetByteCount(Password) > 255))
      throw new ArgumentException("Логин и пароль SOCKS5 должны занимать не более 255 байт каждый.");
  }

  public ProxyOptions Copy() {
    return new ProxyOptions { Mode = Mode, Kind = Kind, Host = Host, Port = Port,
      Username = Username, Password = Password, HttpsOnly = HttpsOnly };
  }

  /// <summary>
  /// Every field takes part, including the password.
  /// </summary>
  public bool Same(ProxyOptions other) {
    return other != null && Mode == other.Mode && Kind == other.Kind &&
      Host == other.Host && Port == other.Port && Username == other.Username &&
      Password == other.Password && HttpsOnly == other.HttpsOnly;
  }

  /// <summary>
  /// Validates on every read, so it can throw. Manual mode yields a URI whose scheme is Kind, such
  /// as socks5 with the given host and port; the other modes yield null.
  /// </summary>
  public Uri Endpoint {
    get {
      Validate();
      return Mode == "manual" ? new UriBuilder(Kind, Host, Port).Uri : null;
    }
  }
}
