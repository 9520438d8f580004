/*
 * Stand-in for SSCard.dll, the national medical-insurance card reader (social card and ID
 * card), used by SsCardBusiness. Not the device: the social card on the reader is line 1 of
 * sicard.txt and the ID card is idcard.txt, both in the current directory. No network.
 */
#include "stub.h"

static char url[512];
static char user[128];

int Init(const char *pUrl, const char *pUser)
{
    if (pUrl == NULL || pUser == NULL || *pUrl == '\0' || *pUser == '\0')
        return -1;
    copy_out(url, pUrl, sizeof url);
    copy_out(user, pUser, sizeof user);
    return 0;
}

int ReadCardBas(char *pOutBuff, int nOutBuffLen, char *pSignBuff, int nSignBuffLen)
{
    copy_out(pSignBuff, "", nSignBuffLen);
    if (url[0] == '\0') {
        copy_out(pOutBuff, "读卡器未初始化", nOutBuffLen);
        return -1;
    }
    if (!read_line("sicard.txt", 1, pOutBuff, nOutBuffLen)) {
        copy_out(pOutBuff, "读卡失败：未检测到社保卡", nOutBuffLen);
        return -11;
    }
    return 0;
}

int ReadSFZ(char *pOutBuff, int nOutBuffLen, char *pSignBuff, int nSignBuffLen)
{
    static const char *keys[] = { "idCode", "name", "sex", "nation", "birthday", "address",
                                  "department", "startDate", "endDate" };
    copy_out(pSignBuff, "", nSignBuffLen);
    if (url[0] == '\0') {
        copy_out(pOutBuff, "读卡器未初始化", nOutBuffLen);
        return -1;
    }
    char *card = read_file("idcard.txt", NULL);
    if (card == NULL) {
        copy_out(pOutBuff, "读身份证失败：未检测到身份证", nOutBuffLen);
        return -11;
    }
    char *photo = photo_base64(card);
    size_t cap = 16384 + (photo == NULL ? 0 : strlen(photo));
    char *out = malloc(cap);
    out[0] = '\0';
    join_fields(card, keys, sizeof keys / sizeof keys[0], out, cap);
    strcat(out, photo == NULL ? "" : photo);
    copy_out(pOutBuff, out, nOutBuffLen);
    free(out);
    free(photo);
    free(card);
    return 0;
}
