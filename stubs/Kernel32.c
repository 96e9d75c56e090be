/*
 * Stand-in for Windows' Kernel32.dll, which Mono cannot load here: only CreateHardLink, the one
 * function the demo updater calls (DemoDataUpdater.InsertDemoDataDllToBin). Built as libKernel32.so;
 * ASPxDemosUpdater.dll.config maps Kernel32.dll to it.
 */
#include <stdint.h>
#include <stdlib.h>
#include <unistd.h>

/* UTF-16 (as Mono passes CharSet.Unicode strings) to a UTF-8 path, reading '\' as '/'. */
static char *to_path(const uint16_t *text) {
	size_t length = 0;
	while(text[length])
		length++;
	char *path = malloc(length * 3 + 1), *out = path;
	if(!path)
		return NULL;
	for(size_t i = 0; i < length; i++) {
		uint32_t c = text[i];
		if(c >= 0xD800 && c < 0xDC00 && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000)
			c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
		if(c == '\\')
			c = '/';
		if(c < 0x80) {
			*out++ = (char)c;
		} else if(c < 0x800) {
			*out++ = (char)(0xC0 | c >> 6);
			*out++ = (char)(0x80 | (c & 0x3F));
		} else if(c < 0x10000) {
			*out++ = (char)(0xE0 | c >> 12);
			*out++ = (char)(0x80 | (c >> 6 & 0x3F));
			*out++ = (char)(0x80 | (c & 0x3F));
		} else {
			*out++ = (char)(0xF0 | c >> 18);
			*out++ = (char)(0x80 | (c >> 12 & 0x3F));
			*out++ = (char)(0x80 | (c >> 6 & 0x3F));
			*out++ = (char)(0x80 | (c & 0x3F));
		}
	}
	*out = 0;
	return path;
}

/* Windows' signature: nonzero when lpFileName was made a new name of lpExistingFileName. */
int CreateHardLink(const uint16_t *lpFileName, const uint16_t *lpExistingFileName, void *lpSecurityAttributes) {
	char *newPath = to_path(lpFileName), *existingPath = to_path(lpExistingFileName);
	int result = newPath && existingPath && link(existingPath, newPath) == 0;
	free(newPath);
	free(existingPath);
	return result;
}
