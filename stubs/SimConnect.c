/* Stand-in for the flight simulator's SimConnect.dll (the simulator is a host program, not rebuilt).
   Only the five functions SimConnectClient imports. The "simulator" runs while the text file named
   by SIMCONNECT_STANDIN exists; its lines NAME=value are the user aircraft's variables.
   Built as a file named SimConnect.dll with soname SimConnect.dll. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define E_FAIL ((int32_t)0x80004005)
#define RECV_ID_OPEN 2
#define RECV_ID_QUIT 3
#define RECV_ID_SIMOBJECT_DATA 8
#define MAX_DATA 32
#define DATA_OFFSET 40

typedef struct {
    char names[MAX_DATA][128];
    uint32_t count, requestId, defineId;
    int requested, openSent;
    struct timespec lastFrame; /* zero at first, so the first frame goes out at once */
    unsigned char msg[DATA_OFFSET + 8 * MAX_DATA + 256];
} Sim;

static const char *StateFile(void) { return getenv("SIMCONNECT_STANDIN"); }

static int Running(void)
{
    const char *path = StateFile();
    FILE *f = path ? fopen(path, "r") : NULL;
    if (f) fclose(f);
    return f != NULL;
}

/* The value of the line "name=value" in the state file; 0 when the line is missing. */
static double ReadVariable(FILE *f, const char *name)
{
    char line[512];
    double value = 0;
    size_t len = strlen(name);
    rewind(f);
    while (fgets(line, sizeof line, f))
        if (strncmp(line, name, len) == 0 && line[len] == '=') value = strtod(line + len + 1, NULL);
    return value;
}

static void Header(Sim *s, uint32_t size, uint32_t id)
{
    memset(s->msg, 0, size);
    memcpy(s->msg, &size, 4);
    memcpy(s->msg + 8, &id, 4);
}

int32_t SimConnect_Open(void **phSimConnect, const char *szName, void *hWnd, uint32_t userEventWin32,
    void *hEventHandle, uint32_t configIndex)
{
    *phSimConnect = NULL;
    if (!Running()) return E_FAIL;
    *phSimConnect = calloc(1, sizeof(Sim));
    return *phSimConnect ? 0 : E_FAIL;
}

int32_t SimConnect_Close(void *hSimConnect)
{
    free(hSimConnect);
    return 0;
}

int32_t SimConnect_AddToDataDefinition(void *hSimConnect, uint32_t defineId, const char *datumName,
    const char *unitsName, uint32_t datumType, float epsilon, uint32_t datumId)
{
    Sim *s = hSimConnect;
    if (s->count == MAX_DATA) return E_FAIL;
    snprintf(s->names[s->count++], sizeof s->names[0], "%s", datumName);
    return 0;
}

int32_t SimConnect_RequestDataOnSimObject(void *hSimConnect, uint32_t requestId, uint32_t defineId,
    uint32_t objectId, uint32_t period, uint32_t flags, uint32_t origin, uint32_t interval, uint32_t limit)
{
    Sim *s = hSimConnect;
    s->requested = 1;
    s->requestId = requestId;
    s->defineId = defineId;
    return 0;
}

int32_t SimConnect_GetNextDispatch(void *hSimConnect, void **ppData, uint32_t *pcbData)
{
    Sim *s = hSimConnect;
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    double elapsed = (now.tv_sec - s->lastFrame.tv_sec) + (now.tv_nsec - s->lastFrame.tv_nsec) / 1e9;
    uint32_t size = 0;
    FILE *f = NULL; /* the state file, opened once so that a frame reads one version of it */
    if (!s->openSent) {
        size = 12 + 256;
        Header(s, size, RECV_ID_OPEN);
        strcpy((char *)s->msg + 12, "SimConnect stand-in");
        s->openSent = 1;
    } else if (!(f = fopen(StateFile(), "r"))) {
        size = 12;
        Header(s, size, RECV_ID_QUIT);
    } else if (s->requested && elapsed >= 1.0) {
        size = DATA_OFFSET + 8 * s->count;
        Header(s, size, RECV_ID_SIMOBJECT_DATA);
        memcpy(s->msg + 12, &s->requestId, 4);
        memcpy(s->msg + 20, &s->defineId, 4);
        for (uint32_t i = 0; i < s->count; i++) {
            double v = ReadVariable(f, s->names[i]);
            memcpy(s->msg + DATA_OFFSET + 8 * i, &v, 8);
        }
        s->lastFrame = now;
    }
    if (f) fclose(f);
    *ppData = size ? s->msg : NULL; /* size 0: the queue is empty */
    *pcbData = size;
    return size ? 0 : E_FAIL;
}
