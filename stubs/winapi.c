/*
 * Stand-in for the Windows API calls NetRescue imports from advapi32.dll, kernel32.dll and
 * wininet.dll, for running it under Mono on Linux. stubs/env.sh builds it as libadvapi32.so and
 * libwininet.so (found on LD_LIBRARY_PATH) and preloads it for kernel32, which Mono maps to its
 * own process. The process token says what a real one would: elevated at high integrity when the
 * process runs as root, not elevated at medium integrity otherwise.
 */
#include <stdint.h>
#include <string.h>
#include <unistd.h>

typedef int BOOL;

#define TOKEN_ELEVATION_CLASS 20
#define TOKEN_INTEGRITY_LEVEL_CLASS 25

/* TOKEN_MANDATORY_LABEL: one SID_AND_ATTRIBUTES, followed here by the SID it points to. */
struct label
{
    void *sid;
    uint32_t attributes;
};

struct sid
{
    uint8_t revision;
    uint8_t sub_authority_count;
    uint8_t authority[6];
    uint32_t sub_authority[1];
};

BOOL OpenProcessToken(void *process, uint32_t access, void **token)
{
    (void)process;
    (void)access;
    *token = (void *)0x70;
    return 1;
}

BOOL GetTokenInformation(void *token, int information_class, void *buffer, int length, int *return_length)
{
    (void)token;
    int root = geteuid() == 0;
    if (information_class == TOKEN_ELEVATION_CLASS)
    {
        *return_length = sizeof(uint32_t);
        if (buffer == NULL || length < (int)sizeof(uint32_t))
            return 0;
        *(uint32_t *)buffer = root ? 1 : 0;
        return 1;
    }
    if (information_class == TOKEN_INTEGRITY_LEVEL_CLASS)
    {
        *return_length = sizeof(struct label) + sizeof(struct sid);
        if (buffer == NULL || length < *return_length)
            return 0;
        struct label *label = buffer;
        struct sid *sid = (struct sid *)((char *)buffer + sizeof(struct label));
        memset(sid, 0, sizeof *sid);
        sid->revision = 1;
        sid->sub_authority_count = 1;
        sid->authority[5] = 16; /* mandatory label authority */
        sid->sub_authority[0] = root ? 0x3000 : 0x2000;
        label->sid = sid;
        label->attributes = 0x20; /* SE_GROUP_INTEGRITY */
        return 1;
    }
    *return_length = 0;
    return 0;
}

uint8_t *GetSidSubAuthorityCount(void *sid)
{
    return &((struct sid *)sid)->sub_authority_count;
}

uint32_t *GetSidSubAuthority(void *sid, uint32_t index)
{
    return &((struct sid *)sid)->sub_authority[index];
}

void *GetCurrentProcess(void)
{
    return (void *)(intptr_t)-1;
}

BOOL CloseHandle(void *handle)
{
    (void)handle;
    return 1;
}

/* Settings-changed and refresh notifications have no one to notify here. */
BOOL InternetSetOption(void *internet, int option, void *buffer, int length)
{
    (void)internet;
    (void)option;
    (void)buffer;
    (void)length;
    return 1;
}
