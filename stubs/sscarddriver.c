/*
 * Stand-in for SSCardDriver.dll, the JiangSu standard social-card reader (iReadCardBas), used by
 * JiangSuSocialCardBusiness.ReadSocialCardByStandard. Not the device: the card on the reader is
 * line 1 of sicard.txt in the current directory.
 */
#include "stub.h"

/* cardType 1-4: contact, contactless, or automatic search with either first. The driver's LONG
   return is 32 bits, as on Windows. */
int iReadCardBas(int cardType, char *pOutInfo)
{
    if (cardType < 1 || cardType > 4) {
        copy_out(pOutInfo, "卡操作方式错误", 1024);
        return -4;
    }
    if (!read_line("sicard.txt", 1, pOutInfo, 1024)) {
        copy_out(pOutInfo, "未检测到社保卡", 1024);
        return -11;
    }
    return 0;
}
