/*
 * STAND-IN for the native discord-rpc library, which can't be had here. It takes the four calls with the
 * struct layout that src/RimDiscord.cs declares and writes one line a call, with every field it received,
 * to standard output or, when DISCORD_RPC_LOG names a file, appended to that file.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

typedef struct {
    void *ready, *disconnected, *errored, *joinGame, *spectateGame, *joinRequest;
} DiscordEventHandlers;

typedef struct {
    const char *state, *details;
    int64_t startTimestamp, endTimestamp;
    const char *largeImageKey, *largeImageText, *smallImageKey, *smallImageText, *partyId;
    int partySize, partyMax;
    const char *matchSecret, *joinSecret, *spectateSecret;
    int8_t instance;
} DiscordRichPresence;

static FILE *open_log(void) {
    const char *path = getenv("DISCORD_RPC_LOG");
    FILE *f = (path && *path) ? fopen(path, "a") : NULL;
    return f ? f : stdout;
}

static void close_log(FILE *f) {
    if (f == stdout) fflush(f); else fclose(f);
}

static void q(FILE *f, const char *name, const char *s) {
    if (s) fprintf(f, " %s=\"%s\"", name, s); else fprintf(f, " %s=null", name);
}

void Discord_Initialize(const char *applicationId, DiscordEventHandlers *handlers, int autoRegister, const char *optionalSteamId) {
    FILE *f = open_log();
    fprintf(f, "Discord_Initialize");
    q(f, "applicationId", applicationId);
    fprintf(f, " handlers=%s autoRegister=%d", handlers ? "set" : "null", autoRegister);
    if (handlers) fprintf(f, " ready=%p disconnected=%p errored=%p joinGame=%p spectateGame=%p joinRequest=%p",
        handlers->ready, handlers->disconnected, handlers->errored, handlers->joinGame, handlers->spectateGame, handlers->joinRequest);
    q(f, "optionalSteamId", optionalSteamId);
    fprintf(f, "\n");
    close_log(f);
}

void Discord_UpdatePresence(const DiscordRichPresence *p) {
    FILE *f = open_log();
    fprintf(f, "Discord_UpdatePresence");
    q(f, "state", p->state);
    q(f, "details", p->details);
    fprintf(f, " startTimestamp=%lld endTimestamp=%lld", (long long)p->startTimestamp, (long long)p->endTimestamp);
    q(f, "largeImageKey", p->largeImageKey);
    q(f, "largeImageText", p->largeImageText);
    q(f, "smallImageKey", p->smallImageKey);
    q(f, "smallImageText", p->smallImageText);
    q(f, "partyId", p->partyId);
    fprintf(f, " partySize=%d partyMax=%d", p->partySize, p->partyMax);
    q(f, "matchSecret", p->matchSecret);
    q(f, "joinSecret", p->joinSecret);
    q(f, "spectateSecret", p->spectateSecret);
    fprintf(f, " instance=%d\n", p->instance);
    close_log(f);
}

void Discord_RunCallbacks(void) {
    FILE *f = open_log();
    fprintf(f, "Discord_RunCallbacks\n");
    close_log(f);
}

void Discord_Shutdown(void) {
    FILE *f = open_log();
    fprintf(f, "Discord_Shutdown\n");
    close_log(f);
}
