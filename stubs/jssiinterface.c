/*
 * Stand-in for JSSiInterface.dll, the JiangSu work-injury network client and the server behind
 * it, used by JiangSuWorkInjuryBusiness. Not the network: each transaction is answered from the
 * request itself. Sign-in (9001) issues a sign-in number that every other transaction must
 * carry until sign-out (9002); codes the server does not know are refused.
 */
#include "stub.h"

#define OUT_SIZE 40000

static const char *known[] = {
    "9001", "9002", "1101", "2201", "2202", "2203", "2204", "2205", "2206", "2207", "2208",
    "2209", "8101", "8102", "8103", "8104", "8105", "8106", "8107", "8108", "8109", "2301",
    "2302", "2303", "1320", "1321", "1301", "9103", "9104", "9105"
};

static char signed_in[160];   /* the sign-in number issued last, empty while signed out */

int Si_INIT(char *pErrMsg)
{
    copy_out(pErrMsg, "", 4096);
    return 0;
}

/* Reads infno, msgid and sign_no from the request and writes the server's JSON reply. */
int Si_Busi(const char *inputdata, char *outputdata)
{
    char infno[16], msgid[128], sign_no[160], time[16], extra[512] = "";
    const char *error = NULL;
    int is_known = 0;
    json_get(inputdata, "infno", infno, sizeof infno);
    json_get(inputdata, "msgid", msgid, sizeof msgid);
    json_get(inputdata, "sign_no", sign_no, sizeof sign_no);
    now("%Y%m%d%H%M%S", time, sizeof time);

    for (size_t i = 0; i < sizeof known / sizeof known[0]; i++)
        is_known |= strcmp(infno, known[i]) == 0;
    if (!is_known)
        error = "交易码不存在";
    else if (strcmp(infno, "9001") != 0 && (signed_in[0] == '\0' || strcmp(sign_no, signed_in) != 0))
        error = "未签到";
    else if (strcmp(infno, "9001") == 0) {
        snprintf(signed_in, sizeof signed_in, "SN%s", msgid);
        snprintf(extra, sizeof extra, ",\"sign_no\":\"%s\",\"sign_time\":\"%s\"", signed_in, time);
    } else if (strcmp(infno, "9002") == 0)
        signed_in[0] = '\0';
    else if (strcmp(infno, "2201") == 0)
        snprintf(extra, sizeof extra, ",\"visit_no\":\"V%s\"", msgid);
    else if (strcmp(infno, "2206") == 0)
        snprintf(extra, sizeof extra, ",\"pre_settle_id\":\"PS%s\"", msgid);
    else if (strcmp(infno, "2207") == 0)
        snprintf(extra, sizeof extra, ",\"setl_id\":\"S%s\"", msgid);

    snprintf(outputdata, OUT_SIZE,
             "{\"infcode\":\"%s\",\"inf_refmsgid\":\"%s\",\"refmsg_time\":\"%s\",\"respond_time\":\"%s\","
             "\"err_msg\":\"%s\",\"warn_msg\":\"\"%s}",
             error == NULL ? "0" : "-1", msgid, time, time, error == NULL ? "" : error, extra);
    return 0;
}
