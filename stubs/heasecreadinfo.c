/*
 * Stand-in for HeaSecReadInfo.dll, the JiangSu medical-insurance card reader and the platform
 * behind it, used by JiangSuSocialCardBusiness. Not the device: the social card is sicard.txt
 * (line 1 the card record, line 2 the business area), the ID card idcard.txt and the person
 * with an e-certificate ec.json, all in the current directory. The platform address in the init
 * JSON is only checked for being present.
 */
#include "stub.h"

#define NO_CARD -11

static int initialized;

/* The init JSON needs IP and a PORT above 0. */
int Init(const char *pInitInfo, char *pErrMsg)
{
    char ip[256], port[32];
    json_get(pInitInfo, "IP", ip, sizeof ip);
    json_get(pInitInfo, "PORT", port, sizeof port);
    initialized = ip[0] != '\0' && atoi(port) > 0;
    copy_out(pErrMsg, initialized ? "" : "初始化参数错误：IP或PORT无效", 2048);
    return initialized ? 0 : -1;
}

int ReadCardBas(char *pCardInfo, char *pBusiCardInfo)
{
    copy_out(pBusiCardInfo, "", 8192);
    if (!initialized) {
        copy_out(pCardInfo, "未初始化", 2048);
        return -1;
    }
    if (!read_line("sicard.txt", 1, pCardInfo, 2048)) {
        copy_out(pCardInfo, "", 2048);
        return NO_CARD;
    }
    read_line("sicard.txt", 2, pBusiCardInfo, 8192);
    return 0;
}

/* The PIN checks answer with a data field made from the card number. */
static int pin(char *pOutBuff, const char *operation)
{
    char record[2048];
    char *number = record;
    copy_out(pOutBuff, "", 1024);
    if (!initialized)
        return -1;
    if (!read_line("sicard.txt", 1, record, sizeof record))
        return NO_CARD;
    for (int i = 0; i < 2 && number != NULL; i++) {
        number = strchr(number, '|');
        if (number != NULL)
            number++;
    }
    snprintf(pOutBuff, 1024, "%s|%.*s", operation, number == NULL ? 0 : (int)strcspn(number, "|"), number == NULL ? "" : number);
    return 0;
}

int VerifyPIN(char *pOutBuff)
{
    return pin(pOutBuff, "VERIFYPIN");
}

int ChangePIN(char *pOutBuff)
{
    return pin(pOutBuff, "CHANGEPIN");
}

int EcQuery(const char *pInData, char *pOutData)
{
    if (!initialized)
        return -1;
    ec_reply(pOutData, 8192);
    return 0;
}

/* mediaType socialcard: the card record; idcard: idCode|name|sex|nation|birthday|address|startDate|endDate; others: ec.json. */
int GetPersonInfo(const char *pInData, char *pOutData)
{
    static const char *keys[] = { "idCode", "name", "sex", "nation", "birthday", "address",
                                  "startDate", "endDate" };
    char mediaType[64];
    copy_out(pOutData, "", 8192);
    if (!initialized)
        return -1;
    json_get(pInData, "mediaType", mediaType, sizeof mediaType);
    if (strcmp(mediaType, "socialcard") == 0)
        return read_line("sicard.txt", 1, pOutData, 8192) ? 0 : NO_CARD;
    char *text = read_file(strcmp(mediaType, "idcard") == 0 ? "idcard.txt" : "ec.json", NULL);
    if (text == NULL)
        return NO_CARD;
    if (strcmp(mediaType, "idcard") == 0) {
        join_fields(text, keys, sizeof keys / sizeof keys[0], pOutData, 8192);
        pOutData[strlen(pOutData) - 1] = '\0';   /* no '|' after endDate */
    } else {
        copy_out(pOutData, text, 8192);
    }
    free(text);
    return 0;
}
