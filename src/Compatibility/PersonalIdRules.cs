using System.Text.RegularExpressions;

namespace SoldeLin.Compatibility;

public static class PersonalIdRules {
  public static bool Valid(string value) {
    // ValidId is tightened to at least 8 characters with no leading zero.
    return IdentityMessage.ValidId(value) && value.Length >= 8 && value[0] != '0';
  }

  public static string Issue(string value) {
    if (!Valid(value)) {
      return "Введите от 8 до 16 цифр без начального нуля. Например, 12121241. Доступность номера проверим отдельно.";
    }
    if (Reserved(value)) {
      return "Этот ID целиком состоит из простой комбинации и пока недоступен: одинаковых цифр, полных повторов или последовательности. Например, можно выбрать 12121241, если он свободен.";
    }
    return null;
  }

  public static bool Reserved(string value) {
    // Global server enforcement remains authoritative. This is only immediate
    // feedback and excludes identifiers that are combinations of a 2–4 digit
    // basic pattern in every repetition/iteration count: 12121212, repeated
    // digits, triple+ complete repeats, and ascending/descending sequences.
    if (!Valid(value)) return true;
    bool repeated = true, ascending = true, descending = true;
    for (int i = 1; i < value.Length; i++) {
      repeated &= value[i] == value[0];
      // Sequences wrap modulo 10: 78901234 counts as ascending and 10987654 as descending.
      ascending &= (value[i] - value[i - 1] + 10) % 10 == 1;
      descending &= (value[i - 1] - value[i] + 10) % 10 == 1;
    }
    // The first pattern needs a 2–4 digit block appearing at least three times: 12121212 matches,
    // 12341234 does not. The second needs two or more runs of at least three equal digits, such as
    // 11112222.
    return repeated || ascending || descending ||
      Regex.IsMatch(value, "\\A([0-9]{2,4})\\1{2,}\\z") ||
      Regex.IsMatch(value, "\\A(?:([0-9])\\1{2,}){2,}\\z");
  }
}
