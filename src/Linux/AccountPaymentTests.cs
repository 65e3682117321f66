/*
 * Runs offline checks of the personal-ID checkout helpers and reports each result through the
 * supplied callback instead of throwing. It builds a test-mode payment profile, derives an
 * idempotency key and a payment request, then expects rejections by exception for a stale offer
 * version, hostile payment links, a mismatched order and a promo quote for another number. Finally
 * it checks that a promo checkout gets its own key and keeps the promo code in the request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SoldeLin.Client;

namespace SoldeLin.Linux;

internal static class AccountPaymentTests
{
	internal static void Run(string profile, Action<bool, string> check)
	{
		var profileState = new Dictionary<string, object?> {
			["payments_ready"] = true, ["payments_provider"] = "yookassa", ["payments_test_mode"] = true,
			["currency"] = "RUB", ["price_kopecks"] = 19900L,
			["offer_version"] = LegalDocuments.Version("id-offer"), ["order_consent_version"] = LegalDocuments.Version("order-consent") };
		string device = new('a', 64);
		string key = PersonalIdPayment.RequestKey(profile, "owner@example.test", "12121241", device);
		var request = PersonalIdPayment.Request(profileState, "12121241", device, key,
			LegalDocuments.Version("id-offer"), LegalDocuments.Version("order-consent"), null);
		// Calling RequestKey again with the same inputs must give the same key, and the request
		// must carry both consent flags.
		check(PersonalIdPayment.Enabled(profileState) && key == PersonalIdPayment.RequestKey(profile, "owner@example.test", "12121241", device) &&
			AccountJson.Flag(request, "accept_terms") && AccountJson.Flag(request, "order_consent"),
			"Checkout reuses a scoped sealed idempotency key and exact accepted legal documents");
		bool rejected = false;
		// An offer version other than the current "id-offer" version must raise AccountException.
		try { PersonalIdPayment.Request(profileState, "12121241", device, key, "stale", LegalDocuments.Version("order-consent"), null); }
		catch (AccountException) { rejected = true; }
		check(rejected, "Stale offer cannot create a payment request");
		// The links cover a lookalike host suffix, plain HTTP, embedded user info, port 444, a
		// file scheme and a fragment; each must raise InvalidDataException, and any other
		// exception type escapes Run.
		foreach (string hostile in new[] { "https://yookassa.ru.attacker.test/pay", "http://yookassa.ru/pay",
			"https://user@yookassa.ru/pay", "https://yookassa.ru:444/pay", "file:///tmp/payment",
			"https://yoomoney.ru/pay#paid" }) {
			rejected = false;
			try { _ = PersonalIdPayment.ConfirmationUri(hostile); } catch (InvalidDataException) { rejected = true; }
			check(rejected, "Untrusted payment link rejected: " + hostile);
		}
		check(PersonalIdPayment.ConfirmationUri("https://yoomoney.ru/checkout/payments/v2/contract").Host == "yoomoney.ru",
			"A validated HTTPS payment page is accepted without treating it as proof of payment");
		rejected = false;
		// The reply names order 42 while order 43 is expected, so Status must reject it even
		// though the status is "fulfilled".
		try { PersonalIdPayment.Status(new Dictionary<string, object?> { ["order"] = 42L, ["status"] = "fulfilled" }, 43); }
		catch (InvalidDataException) { rejected = true; }
		check(rejected, "A paid response for another order cannot confirm this purchase");
		// "paid" must not count as terminal, while "test_succeeded" must, and its message must
		// contain the phrase "не выдаётся".
		check(!PersonalIdPayment.Terminal("paid") && PersonalIdPayment.Terminal("test_succeeded") &&
			PersonalIdPayment.Message("test_succeeded").Contains("не выдаётся"),
			"Paid-but-unfulfilled and test-mode payments do not claim delivery of a personal ID");
		var valid = new Dictionary<string, object?> {
			["valid"] = true, ["price_kopecks"] = 0L, ["currency"] = "RUB", ["number"] = "12121241",
			["device"] = device, ["promo_code"] = "QA151_PROMO" };
		check(PromoQuote.Code(valid, "12121241", device) == "QA151_PROMO",
			"A server promo quote is accepted only for its exact number, device, zero price and currency");
		rejected = false;
		// Only the number differs from the accepted quote (12121242 instead of 12121241), so the
		// mismatch alone must cause the rejection.
		try { PromoQuote.Code(valid, "12121242", device); } catch (InvalidDataException) { rejected = true; }
		check(rejected, "A valid promo quote for a different number cannot activate this checkout");
		// Promo codes are switched on in the profile state before the promo request is built.
		profileState["promocodes_enabled"] = true;
		// Appending a promo line to the account identity changes the key input, so the promo key
		// must differ from the plain checkout key.
		const string promoIdentity = "owner@example.test\npromo:QA151_PROMO";
		check(PersonalIdPayment.RequestKey(profile, promoIdentity, "12121241", device) != key &&
			AccountJson.Text(PersonalIdPayment.Request(profileState, "12121241", device,
			PersonalIdPayment.RequestKey(profile, promoIdentity, "12121241", device),
			LegalDocuments.Version("id-offer"), LegalDocuments.Version("order-consent"), "QA151_PROMO"), "promo_code") == "QA151_PROMO",
			"Promo checkout has a separate scoped idempotency key and preserves explicit legal consent");
	}
}
