/*
 * Stand-in for the C++ runtime's operator new and delete of the viewer's 32-bit Windows build.
 * Module.cs keeps the addresses of its blocks in 32-bit words, so each block here is a real,
 * zeroed mapping below 4 GB, found with a low address hint and MAP_FIXED_NOREPLACE, with the
 * mapping's length kept in the 16 bytes just before the block that new returns.
 */
#define _GNU_SOURCE
#include <stddef.h>
#include <stdint.h>
#include <sys/mman.h>
#include <unistd.h>

#ifndef MAP_FIXED_NOREPLACE
#define MAP_FIXED_NOREPLACE 0x100000
#endif

#define FIRST 0x10000000u
#define LIMIT 0x100000000ull

static uintptr_t next = FIRST;

void *new(unsigned size)
{
    size_t page = (size_t)sysconf(_SC_PAGESIZE);
    size_t length = ((size_t)size + 16 + page - 1) / page * page;
    for (int pass = 0; pass < 2; pass++, next = FIRST) {
        for (; next + length <= LIMIT; next += page) {
            char *p = mmap((void *)next, length, PROT_READ | PROT_WRITE,
                           MAP_PRIVATE | MAP_ANONYMOUS | MAP_FIXED_NOREPLACE, -1, 0);
            if (p == (char *)next) {
                next += length;
                *(size_t *)p = length;
                return p + 16;
            }
            if (p != MAP_FAILED)
                munmap(p, length);
        }
    }
    return NULL;
}

void delete(void *p)
{
    if (p != NULL)
        munmap((char *)p - 16, *(size_t *)((char *)p - 16));
}
