/*
 * Reads legal texts embedded as assembly resources, derives a version for each by hashing its
 * normalized text, and extracts the consent revision label after checking that the hash the user
 * accepted still matches the current consent text.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace SoldeLin.Client;

public static class LegalDocuments
{
    public static string Read(string name)
    {
        // Only these seven names pass; any other name throws before any resource lookup.
        if (name != "privacy" && name != "terms" && name != "consent" && name != "id-offer" && name != "order-consent" && name != "components" && name != "id-rules")
            throw new ArgumentException("Document name");
        var assembly = typeof(LegalDocuments).Assembly;
        using (var stream = assembly.GetManifestResourceStream("SoldeLin.Legal." + name + ".txt"))
        {
            if (stream == null || stream.Length > 200000)
                throw new InvalidDataException("Document resource missing or too large");
            // The decoder is created to throw on invalid UTF-8 bytes instead of substituting
            // characters.
            using (var reader = new StreamReader(stream, new UTF8Encoding(false, true)))
                return reader.ReadToEnd();
        }
    }

    public static string Version(string name)
    {
        // Line endings are normalized to \n before hashing, so CRLF and LF copies of the same text
        // give the same version.
        return AccountStorage.Hash(Read(name).Replace("\r\n", "\n"));
    }

    public static string RegistrationConsentVersion(string acceptedHash)
    {
        var text = Read("consent").Replace("\r\n", "\n");
        // A hash that differs from the current consent text means the text changed after the user
        // agreed, so registration stops with status 409.
        if (!(string.Equals(acceptedHash, AccountStorage.Hash(text), StringComparison.Ordinal)))
            throw new AccountException(409, "Документы изменились. Откройте регистрацию заново и подтвердите согласие.");
        var lines = text.TrimEnd().Split('\n');
        // The revision label is the last line after trailing whitespace is trimmed. It must match
        // the expected label pattern, or the call fails with 409.
        var version = lines[lines.Length - 1].Trim();
        if (!Regex.IsMatch(version, "^20[0-9]{2}-[0-9]{2}-[0-9]{2}-sidorenko-v[1-9][0-9]*$"))
            throw new AccountException(409, "Не удалось определить редакцию согласия. Обновите программу.");
        return version;
    }
}
