/*
 * Stand-in for Windows' Kernel32.dll, which Mono cannot load here: only CreateHardLink, the one
 * function the demo updater calls (DemoDataUpdater.InsertDemoDataDllToBin). Built as libKernel32.so;
 * ASPxDemosUpdater.dll.config maps Kernel32.dll to it.
 */
#include <iconv.h>
#include <stdint.h>
#include <stdlib.h>
#include <unistd.h>

/* UTF-16 (as Mono passes CharSet.Unicode strings) to a UTF-8 path, reading '\' as '/'. */
static char *to_path(const uint16_t *text) {
	size_t length = 0;
	while(text[length])
		length++;
	size_t inLeft = length * 2, outLeft = length * 3;
	char *in = (char *)text, *path = calloc(outLeft + 1, 1), *out = path;
	iconv_t converter = iconv_open("UTF-8", "UTF-16LE");
	if(converter == (iconv_t)-1) {
		free(path);
		return NULL;
	}
	if(path && iconv(converter, &in, &inLeft, &out, &outLeft) == (size_t)-1) {
		free(path);
		path = NULL;
	}
	iconv_close(converter);
	for(out = path; out && *out; out++)
		if(*out == '\\')
			*out = '/';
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
