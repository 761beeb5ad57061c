/*
 * Maps status names to integer codes: two negative values, zero, and three codes in the 15000
 * range.
 */
namespace CysaLia
{
    enum UserInfoStatus
    {
        Other = -2,

        NOT_GET = -1,

        OK = 0,

        NO_LOGIN = 15010,

        LOGIN_EXPIRE = 15012,

        ABNORMAL = 15013,

    }
}
