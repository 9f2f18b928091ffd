/*
 * Stand-in for WinRing0x64.dll and the Apple SMC behind it, for machines without Windows or a Mac.
 * It exports the five OpenLibSys calls that WinRing0Driver makes, and answers port I/O on
 * 0x300 (data) and 0x304 (command/status) with an emulated SMC whose keys come from the text
 * file named by SMC_STUB_KEYS: one key a line, "KEY TYPE HEX", key and type padded to 4
 * characters, ';' starts a comment. Writes stay in memory until the last DeinitializeOls.
 *
 * Build: gcc -shared -fPIC -o stubs/WinRing0x64.dll.so stubs/WinRing0x64.c
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define DATA_PORT 0x300
#define CMD_PORT 0x304
#define MAX_KEYS 1024
#define MAX_DATA 32

struct smc_key {
    char name[4];
    char type[4];
    uint8_t size;
    uint8_t value[MAX_DATA];
};

enum phase { IDLE, ARGUMENT, LENGTH, DATA_IN, REPLY };

static struct smc_key keys[MAX_KEYS];
static int key_count;
static int handles;

static enum phase phase = IDLE;
static uint8_t command, argument[4], length, buffer[MAX_DATA];
static int position, reply_size;
static struct smc_key *target;

static int hex_digit(char c)
{
    if (c >= '0' && c <= '9') return c - '0';
    if (c >= 'a' && c <= 'f') return c - 'a' + 10;
    if (c >= 'A' && c <= 'F') return c - 'A' + 10;
    return -1;
}

/* Parses "KEY TYPE HEX"; returns 0 for a comment, a blank or a malformed line. */
static int parse_line(const char *line, struct smc_key *key)
{
    size_t n = strcspn(line, "\r\n");
    if (line[0] == ';' || n < 12 || line[4] != ' ' || line[9] != ' ' || (n - 10) % 2 || (n - 10) / 2 > MAX_DATA)
        return 0;
    memcpy(key->name, line, 4);
    memcpy(key->type, line + 5, 4);
    key->size = (uint8_t)((n - 10) / 2);
    for (int i = 0; i < key->size; i++) {
        int hi = hex_digit(line[10 + 2 * i]), lo = hex_digit(line[11 + 2 * i]);
        if (hi < 0 || lo < 0)
            return 0;
        key->value[i] = (uint8_t)(hi << 4 | lo);
    }
    return 1;
}

static int load_table(void)
{
    const char *path = getenv("SMC_STUB_KEYS");
    FILE *file = path ? fopen(path, "r") : NULL;
    char line[256];
    if (!file)
        return 0;
    key_count = 0;
    while (key_count < MAX_KEYS && fgets(line, sizeof line, file))
        key_count += parse_line(line, &keys[key_count]);
    fclose(file);
    phase = IDLE;
    return 1;
}

static struct smc_key *find_key(const uint8_t *name)
{
    for (int i = 0; i < key_count; i++)
        if (memcmp(keys[i].name, name, 4) == 0)
            return &keys[i];
    return NULL;
}

/* Called once the length byte is in: prepares the reply or the write, or ends the transaction. */
static void start_transfer(void)
{
    uint32_t index = (uint32_t)argument[0] << 24 | argument[1] << 16 | argument[2] << 8 | argument[3];
    phase = IDLE;
    target = find_key(argument);
    switch (command) {
    case 0x10:
        if (memcmp(argument, "#KEY", 4) == 0) {
            reply_size = 4;
            for (int i = 0; i < 4; i++)
                buffer[i] = (uint8_t)(key_count >> (24 - 8 * i));
        } else if (target) {
            reply_size = target->size;
            memcpy(buffer, target->value, target->size);
        } else
            return;
        break;
    case 0x11:
        if (target && length == target->size) {
            position = 0;
            phase = DATA_IN;
        }
        return;
    case 0x12:
        if (index >= (uint32_t)key_count)
            return;
        reply_size = 4;
        memcpy(buffer, keys[index].name, 4);
        break;
    case 0x13:
        if (!target)
            return;
        reply_size = 6;
        buffer[0] = target->size;
        memcpy(buffer + 1, target->type, 4);
        buffer[5] = 0;
        break;
    default:
        return;
    }
    if (length == reply_size) {
        position = 0;
        phase = REPLY;
    }
}

int InitializeOls(void)
{
    if (handles == 0 && !load_table())
        return 0;
    handles++;
    return 1;
}

uint32_t GetDllStatus(void)
{
    return handles > 0 ? 0 : 2; /* 2: driver not loaded */
}

void DeinitializeOls(void)
{
    if (handles > 0)
        handles--;
}

int ReadIoPortByteEx(uint16_t port, uint8_t *value)
{
    if (handles == 0)
        return 0;
    if (port == CMD_PORT) {
        *value = phase == IDLE ? 0x00 : phase == REPLY ? 0x05 : 0x04;
    } else if (port == DATA_PORT && phase == REPLY) {
        *value = buffer[position++];
        if (position == reply_size)
            phase = IDLE;
    } else
        *value = 0xFF;
    return 1;
}

int WriteIoPortByteEx(uint16_t port, uint8_t value)
{
    if (handles == 0)
        return 0;
    if (port == CMD_PORT) {
        command = value;
        position = 0;
        phase = ARGUMENT;
    } else if (port == DATA_PORT) {
        switch (phase) {
        case ARGUMENT:
            argument[position++] = value;
            if (position == 4)
                phase = LENGTH;
            break;
        case LENGTH:
            length = value;
            start_transfer();
            break;
        case DATA_IN:
            buffer[position++] = value;
            if (position == length) {
                memcpy(target->value, buffer, length);
                phase = IDLE;
            }
            break;
        default:
            break;
        }
    }
    return 1;
}
