/*
 * Stand-in for the CIE middleware (CIEPKI.dll, with a CIE card on an NFC reader) and for DrataZa.Cie.Native
 * (the cie_sign_sdk wrapper), which these machines lack. It exports the functions with the signatures that
 * WindowsCiePkiSigner and CieNativeBridge declare, and holds one card: its PAN and 8-digit PIN come from the
 * settings DRATAZA_CIE_CARD_PAN and DRATAZA_CIE_CARD_PIN (no PAN: no card on the reader). Pairing writes
 * the card's cache file where the provider looks for it (%PROGRAMDATA%\CIEPKI\<PAN>.cache); after pairing the
 * last 4 digits of the PIN sign. A signature writes the output file from the input file with a plain marker:
 * no certificate is used. Answers: 0 done, 160 wrong PIN (attempts left), 164 PIN locked, 224 no card,
 * 225 card not paired, 241 another PAN, 1 nothing to unpair, 5 unknown format.
 * It also stands in for the PC/SC service (winscard.dll) with the NFC reader: the four functions that WinSCard
 * declares, with UTF-16 reader names; one reader, on which the card is present while DRATAZA_CIE_CARD_PAN is set.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

typedef long long (*progress_callback)(int progress, const char *message);
typedef long long (*sign_completed_callback)(int result);
typedef long long (*pairing_completed_callback)(const char *pan, const char *name, const char *ef_seriale);

static int attempts_left = 3;

static const char *card_pan(void) { return getenv("DRATAZA_CIE_CARD_PAN"); }

static const char *card_pin(void) { return getenv("DRATAZA_CIE_CARD_PIN"); }

static void cache_path(char *path, size_t size, const char *pan)
{
    const char *root = getenv("PROGRAMDATA");
    snprintf(path, size, "%s\\CIEPKI", root ? root : "%PROGRAMDATA%");
    mkdir(path, 0755);
    if (pan)
        snprintf(path + strlen(path), size - strlen(path), "/%s.cache", pan);
}

static int is_paired(const char *pan)
{
    char path[4096];
    struct stat info;
    cache_path(path, sizeof path, pan);
    return stat(path, &info) == 0;
}

/* Checks the PIN: the full 8 digits, or after pairing the last 4. */
static int check_pin(const char *pin, int paired)
{
    const char *expected = card_pin() ? card_pin() : "";
    if (attempts_left == 0)
        return 164;
    if (strcmp(pin, expected) == 0 || (paired && strlen(expected) == 8 && strcmp(pin, expected + 4) == 0)) {
        attempts_left = 3;
        return 0;
    }
    return --attempts_left == 0 ? 164 : 160;
}

static int sign(const char *in_path, const char *type, const char *pin, const char *pan, int page, float x, float y,
                float w, float h, const char *image, const char *out_path, progress_callback progress)
{
    if (!card_pan())
        return 224;
    if (!pan || strcmp(pan, card_pan()) != 0)
        return 241;
    if (strlen(pin) == 4 && !is_paired(pan))
        return 225;
    int result = check_pin(pin, 1);
    if (result != 0)
        return result;
    if (strcmp(type, "pdf") != 0 && strcmp(type, "p7m") != 0)
        return 5;

    FILE *in = fopen(in_path, "rb");
    FILE *out = in ? fopen(out_path, "wb") : NULL;
    if (!out) {
        if (in)
            fclose(in);
        return 5;
    }
    if (progress)
        progress(50, "Firma in corso");
    if (strcmp(type, "p7m") == 0)
        fprintf(out, "CIE-STUB CAdES pan=%s\n", pan);
    char buffer[8192];
    size_t read;
    while ((read = fread(buffer, 1, sizeof buffer, in)) > 0)
        fwrite(buffer, 1, read, out);
    if (strcmp(type, "pdf") == 0)
        fprintf(out, "\n%%CIE-STUB PAdES pan=%s page=%d rect=%.2f,%.2f,%.2f,%.2f image=%s\n%%%%EOF\n", pan, page,
                x, y, w, h, image ? image : "");
    fclose(in);
    fclose(out);
    if (progress)
        progress(100, "Firma completata");
    return 0;
}

int firmaConCIE(const char *in_path, const char *type, const char *pin, const char *pan, int page, float x, float y,
                float w, float h, const char *image, const char *out_path, progress_callback progress,
                sign_completed_callback completed)
{
    int result = sign(in_path, type, pin, pan, page, x, y, w, h, image, out_path, progress);
    completed(result);
    return result;
}

int drataza_pdf_pades(const char *in_path, const char *out_path, const char *pin, const char *pan, int page, float x,
                      float y, float w, float h, const char *image, int allow_additional_signature)
{
    (void)allow_additional_signature;
    return sign(in_path, "pdf", pin, pan, page, x, y, w, h, image, out_path, NULL);
}

int AbbinaCIE(const char *pan, const char *pin, int *attempts, progress_callback progress,
              pairing_completed_callback completed)
{
    if (!card_pan())
        return 224;
    if (pan && strcmp(pan, card_pan()) != 0)
        return 241;
    progress(10, "Lettura della CIE");
    int result = check_pin(pin, 0);
    attempts[0] = attempts_left;
    if (result != 0)
        return result;

    char path[4096];
    cache_path(path, sizeof path, card_pan());
    FILE *cache = fopen(path, "w");
    if (!cache)
        return 5;
    fputs(card_pan(), cache);
    fclose(cache);
    progress(100, "CIE abbinata");
    completed(card_pan(), "", card_pan());
    return 0;
}

int DisabilitaCIE(const char *pan)
{
    char path[4096];
    cache_path(path, sizeof path, pan);
    return remove(path) == 0 ? 0 : 1;
}

/* The reader list: one name, then the empty name that ends it. */
static const char reader_name[] = "DrataZa CIE NFC Reader (stand-in)";

typedef struct {
    const uint16_t *reader;
    void *user_data;
    uint32_t current_state;
    uint32_t event_state;
    uint32_t atr_length;
    unsigned char atr[36];
} reader_state;

int SCardEstablishContext(uint32_t scope, void *reserved1, void *reserved2, intptr_t *context)
{
    (void)scope, (void)reserved1, (void)reserved2;
    *context = 1;
    return 0;
}

int SCardReleaseContext(intptr_t context)
{
    (void)context;
    return 0;
}

int SCardListReaders(intptr_t context, const uint16_t *groups, uint16_t *readers, int *length)
{
    (void)context, (void)groups;
    int needed = (int)sizeof reader_name + 1;
    if (readers) {
        if (*length < needed)
            return 8; /* insufficient buffer */
        for (int i = 0; i < needed - 1; i++)
            readers[i] = (unsigned char)reader_name[i];
        readers[needed - 1] = 0;
    }
    *length = needed;
    return 0;
}

int SCardGetStatusChange(intptr_t context, uint32_t timeout, reader_state *states, uint32_t count)
{
    (void)context, (void)timeout;
    for (uint32_t i = 0; i < count; i++)
        states[i].event_state = card_pan() ? 0x20 /* present */ : 0x10 /* empty */;
    return 0;
}
