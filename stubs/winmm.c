/*
 * Stand-in for the Win32 sound API (WinMM.dll) on Linux, where the game has no sound device.
 * The build compiles it into libWinMM.so beside Invaders.exe. PlaySound writes the name of the
 * sound that it was asked to play to standard error, one line a call, and answers TRUE when
 * that file exists, FALSE when not.
 */
#include <stdio.h>
#include <unistd.h>

int PlaySound(const char *name, int module, int flags)
{
	fprintf(stderr, "PlaySound: %s\n", name);
	return access(name, F_OK) == 0;
}
