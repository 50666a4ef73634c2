/*
 * Stand-in for kernel32's AttachConsole, the one Windows call the console commands make.
 * Mono on Linux maps kernel32.dll to the process's own symbols, where AttachConsole does not
 * exist; stubs/run builds this into libkernel32.so and preloads it so Mono finds it there.
 * There is no parent console to attach to: the process already writes to the terminal that
 * started it, so it answers 0 (not attached), as Windows does when there is none.
 */
int AttachConsole(int processId)
{
    (void)processId;
    return 0;
}
