/*
 * Stand-in for Termb.dll, the HuaShi ID-card reader, used by HuaShiIdCardBusiness. Not the
 * device: the card on the reader is idcard.txt in the current directory (key=value lines); its
 * photo line names a JPEG whose bytes are the card's photo. There is no BMP on the stand-in.
 */
#include "stub.h"

static int port;      /* the open port, 0 while closed */
static char *card;    /* idcard.txt as the last read left it */

int CVR_InitComm(int Port)
{
    if ((Port < 1 || Port > 16) && (Port < 1001 || Port > 1016))
        return 2;
    port = Port;
    return 1;
}

int CVR_CloseComm(void)
{
    port = 0;
    return 1;
}

int CVR_GetStatus(void)
{
    return port != 0 ? 1 : 0;
}

static int card_present(void)
{
    char *text = read_file("idcard.txt", NULL);
    free(text);
    return text != NULL;
}

int CVR_Authenticate(void)
{
    return card_present() ? 1 : 2;
}

int CVR_AuthenticateForNoJudge(void)
{
    return CVR_Authenticate();
}

int CVR_Read_FPContent(void)
{
    free(card);
    card = read_file("idcard.txt", NULL);
    return card != NULL ? 1 : 0;
}

int CVR_Read_Content(int active)
{
    return CVR_Read_FPContent();
}

/* Copies a field of the card read last into buf (room for *len bytes); *len becomes its length. */
static int field(const char *key, char *buf, int *len)
{
    char value[1024];
    if (card == NULL)
        return 0;
    kv_get(card, key, value, sizeof value);
    copy_out(buf, value, *len);
    *len = (int)strlen(buf);
    return 1;
}

#define FIELD(function, key, type) \
    int function(type *buf, int *len) { return field(key, (char *)buf, len); }

FIELD(GetPeopleName, "name", char)
FIELD(GetPeopleSex, "sex", char)
FIELD(GetPeopleNation, "nation", char)
FIELD(GetPeopleBirthday, "birthday", char)
FIELD(GetPeopleIDCode, "idCode", char)
FIELD(GetPeopleAddress, "address", char)
FIELD(GetDepartment, "department", char)
FIELD(GetStartDate, "startDate", char)
FIELD(GetEndDate, "endDate", char)
FIELD(GetSexCode, "sexCode", unsigned char)
FIELD(GetNationCode, "nationCode", unsigned char)
FIELD(GetCertType, "certType", unsigned char)

/* The photo's bytes, at most *pLen of them; *pLen becomes the count. */
int GetJpgData(unsigned char *pData, int *pLen)
{
    long size;
    unsigned char *bytes = card == NULL ? NULL : photo_bytes(card, &size);
    if (bytes == NULL)
        return 0;
    if (size > *pLen)
        size = *pLen;
    memcpy(pData, bytes, size);
    *pLen = (int)size;
    free(bytes);
    return 1;
}

/* The photo's Base64 text, at most *pLen bytes; *pLen becomes its length. */
int Getbase64JpgData(unsigned char *pData, int *pLen)
{
    char *text = card == NULL ? NULL : photo_base64(card);
    if (text == NULL)
        return 0;
    copy_out((char *)pData, text, *pLen);
    *pLen = (int)strlen((char *)pData);
    free(text);
    return 1;
}

int GetBMPData(unsigned char *pData, int *pLen)
{
    return 0;
}

int Getbase64BMPData(unsigned char *pData, int *pLen)
{
    return 0;
}

int CVR_GetSAMID(char *SAMID)
{
    if (port == 0)
        return 0;
    sprintf(SAMID, "05.01-20260101-%010d", port);
    return 1;
}
