/* Stand-in for kernel32.dll (Windows), loaded with LD_PRELOAD: the native host's pipe check
   (GetNamedPipeServerProcessId, OpenProcess, QueryFullProcessImageName, CloseHandle) and the
   job object of --computer-command (CreateJobObject, SetInformationJobObject,
   AssignProcessToJobObject). Mono sends every kernel32.dll import to the process itself. */
#define _GNU_SOURCE
#include <fcntl.h>
#include <iconv.h>
#include <limits.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <sys/socket.h>
#include <unistd.h>

int GetNamedPipeServerProcessId(intptr_t pipe, uint32_t *process_id) {
  struct ucred peer;
  socklen_t size = sizeof peer;
  if (getsockopt((int)pipe, SOL_SOCKET, SO_PEERCRED, &peer, &size) != 0) return 0;
  *process_id = (uint32_t)peer.pid;
  return 1;
}

/* The handle is the process id itself. */
intptr_t OpenProcess(uint32_t access, int inherit, uint32_t process_id) {
  (void)access; (void)inherit;
  return (intptr_t)process_id;
}

int QueryFullProcessImageName(intptr_t process, uint32_t flags, uint16_t *name, uint32_t *size) {
  char link[64], path[PATH_MAX];
  (void)flags;
  snprintf(link, sizeof link, "/proc/%ld/exe", (long)process);
  ssize_t length = readlink(link, path, sizeof path);
  if (length <= 0 || length >= (ssize_t)sizeof path) return 0;
  /* UTF-8 to UTF-16, with room left for the terminating zero. */
  char *in = path, *out = (char *)name;
  size_t in_left = (size_t)length, out_left = *size > 0 ? (*size - 1) * 2 : 0;
  iconv_t convert = iconv_open("UTF-16LE", "UTF-8");
  if (convert == (iconv_t)-1) return 0;
  size_t result = iconv(convert, &in, &in_left, &out, &out_left);
  iconv_close(convert);
  if (result == (size_t)-1) return 0;
  uint32_t written = (uint32_t)((out - (char *)name) / 2);
  name[written] = 0;
  *size = written;
  return 1;
}

int CloseHandle(intptr_t handle) {
  (void)handle;
  return 1;
}

intptr_t CreateJobObject(void *attributes, const uint16_t *name) {
  (void)attributes; (void)name;
  return 1;
}

int SetInformationJobObject(intptr_t job, int info_class, void *info, uint32_t size) {
  (void)job; (void)info_class; (void)info; (void)size;
  return 1;
}

/* The process leads a new process group, and a watcher outside that group kills the whole group
   once the process has exited, as a kill-on-close job does when its last handle closes. */
int AssignProcessToJobObject(intptr_t job, intptr_t process) {
  int ends[2];
  (void)job; (void)process;
  if (setpgid(0, 0) != 0 || pipe2(ends, O_CLOEXEC) != 0) return 0;
  pid_t group = getpid();
  pid_t watcher = fork();
  if (watcher < 0) return 0;
  if (watcher == 0) {
    char ignored;
    setpgid(0, 0);
    /* The watcher keeps only the read end, and children never inherit the write end, so the read
       returns when the process exits. */
    for (int fd = 0; fd < 1024; fd++) if (fd != ends[0]) close(fd);
    while (read(ends[0], &ignored, 1) != 0) {}
    kill(-group, SIGKILL);
    _exit(0);
  }
  close(ends[0]);
  return 1;
}
