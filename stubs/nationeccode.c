/*
 * Stand-in for NationECCode.dll (NationalEcBusiness) and FaceNationECCode.dll
 * (JiangSuSocialCardBusiness.ReadFace), the national medical-insurance e-certificate and face
 * terminal with the platform behind it. Not the terminal: the person who shows a QR code or a
 * face is ec.json in the current directory. The URL is only checked for being present.
 */
#include "stub.h"

#define OUT_SIZE 4096

static const char *ok = "0000";
static const char *no_url = "9999";

/* The authorisation number that cn.nhsa.ec.auth gives the person at the terminal; 0 without one. */
static int auth_number(char *out, size_t cap)
{
    char idNo[64];
    char *person = read_ec();
    if (person == NULL)
        return 0;
    json_get(person, "idNo", idNo, sizeof idNo);
    snprintf(out, cap, "AUTH%s", idNo);
    free(person);
    return 1;
}

/* Answers ec.query, cn.nhsa.ec.auth and cn.nhsa.auth.check in OutData (4096 bytes). */
const char *NationEcTrans(const char *strUrl, const char *InData, unsigned char *OutData)
{
    char *out = (char *)OutData;
    char authNo[128], expected[128];
    if (strUrl == NULL || *strUrl == '\0')
        return no_url;
    if (strstr(InData, "\"cn.nhsa.ec.auth\"") != NULL) {
        if (auth_number(expected, sizeof expected))
            snprintf(out, OUT_SIZE, "{\"code\":0,\"message\":\"成功\",\"data\":{\"authNo\":\"%s\"}}", expected);
        else
            copy_out(out, NO_EC, OUT_SIZE);
    } else if (strstr(InData, "\"cn.nhsa.auth.check\"") != NULL) {
        json_get(InData, "authNo", authNo, sizeof authNo);
        if (auth_number(expected, sizeof expected) && strcmp(authNo, expected) != 0)
            copy_out(out, "{\"code\":-1,\"message\":\"授权码无效\"}", OUT_SIZE);
        else
            ec_reply(out, OUT_SIZE);
    } else if (strstr(InData, "\"ec.query\"") != NULL) {
        ec_reply(out, OUT_SIZE);
    } else {
        copy_out(out, "{\"code\":-1,\"message\":\"不支持的交易类型\"}", OUT_SIZE);
    }
    return ok;
}
