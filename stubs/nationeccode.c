/*
 * Stand-in for NationECCode.dll (NationalEcBusiness) and FaceNationECCode.dll
 * (JiangSuSocialCardBusiness.ReadFace), the national medical-insurance e-certificate and face
 * terminal with the platform behind it. Not the terminal: the person who shows a QR code or a
 * face is ec.json in the current directory. The URL is only checked for being present.
 */
#include "stub.h"

static const char *ok = "0000";
static const char *no_url = "9999";

/* Answers ec.query, cn.nhsa.ec.auth and cn.nhsa.auth.check; OutData is 4096 bytes. */
const char *NationEcTrans(const char *strUrl, const char *InData, unsigned char *OutData)
{
    char *out = (char *)OutData;
    char idNo[64], authNo[128], expected[128];
    if (strUrl == NULL || *strUrl == '\0')
        return no_url;
    char *person = read_file("ec.json", NULL);
    if (person == NULL) {
        copy_out(out, "{\"code\":-1,\"message\":\"未获取到医保电子凭证或人脸信息\"}", 4096);
        return ok;
    }
    for (size_t n = strlen(person); n > 0 && strchr(" \t\r\n", person[n - 1]) != NULL; n--)
        person[n - 1] = '\0';
    json_get(person, "idNo", idNo, sizeof idNo);
    snprintf(expected, sizeof expected, "AUTH%s", idNo);
    if (strstr(InData, "\"cn.nhsa.ec.auth\"") != NULL) {
        snprintf(out, 4096, "{\"code\":0,\"message\":\"成功\",\"data\":{\"authNo\":\"%s\"}}", expected);
    } else if (strstr(InData, "\"cn.nhsa.auth.check\"") != NULL
               && (!json_get(InData, "authNo", authNo, sizeof authNo) || strcmp(authNo, expected) != 0)) {
        copy_out(out, "{\"code\":-1,\"message\":\"授权码无效\"}", 4096);
    } else if (strstr(InData, "\"cn.nhsa.auth.check\"") != NULL || strstr(InData, "\"ec.query\"") != NULL) {
        snprintf(out, 4096, "{\"code\":0,\"message\":\"成功\",\"data\":%s}", person);
    } else {
        copy_out(out, "{\"code\":-1,\"message\":\"不支持的交易类型\"}", 4096);
    }
    free(person);
    return ok;
}
