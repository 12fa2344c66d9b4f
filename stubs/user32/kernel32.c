/*
 * Stand-in for Windows' kernel32.dll, which these machines lack: GetCurrentThreadId alone, the one
 * kernel32 call of L2LoginManager.Native, built as libkernel32.so beside the user32 stand-in.
 */
#define _GNU_SOURCE
#include <stdint.h>
#include <sys/syscall.h>
#include <unistd.h>

uint32_t GetCurrentThreadId(void) { return (uint32_t)syscall(SYS_gettid); }
