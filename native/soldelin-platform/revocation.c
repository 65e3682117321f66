/* Revocation check of a leaf-first certificate chain against mirrored CRLs (OpenSSL 3). */
#include "platform.h"
#include <openssl/x509.h>
#include <openssl/x509v3.h>
#include <string.h>

/* Reads "int32 count, count × (int32 length, DER)" (little-endian, nothing after). Returns the
 * count, or -1 when malformed or not within 1..max. */
static int frames(const uint8_t *p, int32_t len, int max, const uint8_t **item, int32_t *size)
{
    if (!p || len < 4) return -1;
    int32_t count = (int32_t)((uint32_t)p[0] | (uint32_t)p[1] << 8 | (uint32_t)p[2] << 16 | (uint32_t)p[3] << 24);
    if (count < 1 || count > max) return -1;
    int32_t at = 4;
    for (int i = 0; i < count; i++) {
        if (len - at < 4) return -1;
        int32_t n = (int32_t)((uint32_t)p[at] | (uint32_t)p[at + 1] << 8 | (uint32_t)p[at + 2] << 16 |
                              (uint32_t)p[at + 3] << 24);
        at += 4;
        if (n < 1 || n > len - at) return -1;
        item[i] = p + at;
        size[i] = n;
        at += n;
    }
    return at == len ? count : -1;
}

/* 1 only if every certificate but the last (the root) is covered by a current full CRL of its
 * issuer, the next element, whose signature verifies, and no verified CRL lists it as revoked. */
API int RuValidateRevocation(const uint8_t *chain, int32_t chain_len, const uint8_t *lists, int32_t lists_len)
{
    const uint8_t *item[16];
    int32_t size[16];
    X509 *cert[16] = { 0 };
    X509_CRL *crl[8] = { 0 };
    int result = -1, n = frames(chain, chain_len, 16, item, size), m = 0;
    for (int i = 0; i < n; i++) {
        const unsigned char *p = item[i];
        if (!(cert[i] = d2i_X509(NULL, &p, size[i])) || p != item[i] + size[i]) goto done;
    }
    if (n < 1 || (m = frames(lists, lists_len, 8, item, size)) < 1) goto done;
    for (int i = 0; i < m; i++) {
        const unsigned char *p = item[i];
        if (!(crl[i] = d2i_X509_CRL(NULL, &p, size[i])) || p != item[i] + size[i]) goto done;
    }
    result = 0;
    for (int i = 0; i + 1 < n; i++) {
        X509 *issuer = cert[i + 1];
        EVP_PKEY *key = X509_get0_pubkey(issuer);
        int covered = 0;
        if (!key || X509_check_issued(issuer, cert[i]) != X509_V_OK) goto done;
        for (int j = 0; j < m; j++) {
            if (X509_NAME_cmp(X509_CRL_get_issuer(crl[j]), X509_get_subject_name(issuer)) ||
                X509_CRL_verify(crl[j], key) != 1)
                continue;
            X509_REVOKED *revoked = NULL;
            if (X509_CRL_get0_by_cert(crl[j], &revoked, cert[i])) goto done;
            const ASN1_TIME *last = X509_CRL_get0_lastUpdate(crl[j]), *next = X509_CRL_get0_nextUpdate(crl[j]);
            int delta = X509_CRL_get_ext_by_NID(crl[j], NID_delta_crl, -1) >= 0;
            if (!delta && last && next && X509_cmp_current_time(last) < 0 && X509_cmp_current_time(next) > 0)
                covered = 1;
        }
        if (!covered) goto done;
    }
    result = 1;
done:
    for (int i = 0; i < 16; i++) X509_free(cert[i]);
    for (int i = 0; i < 8; i++) X509_CRL_free(crl[i]);
    return result;
}
