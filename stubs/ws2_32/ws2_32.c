/* Stand-in for Windows' ws2_32.dll (Winsock) under Mono: the four functions ACDDNS calls, the lookup done by the
 * system's getaddrinfo, the list handed back in the layout of ACDDNS.AddressInfo (UTF-16 names, Windows codes). */
#define _GNU_SOURCE
#include <dlfcn.h>
#define freeaddrinfo freeaddrinfo_glibc /* this file exports its own freeaddrinfo, see below */
#include <netdb.h>
#undef freeaddrinfo
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>

#define AF_INET6_WIN 23

typedef struct wsadata {
	short wVersion, wHighVersion;
	char szDescription[257], szSystemStatus[129];
	short iMaxSockets, iMaxUdpDg;
	void *lpVendorInfo;
} WSADATA;

/* ACDDNS.AddressInfo: the canonical name comes before the address, unlike glibc's addrinfo */
typedef struct addrinfow {
	int ai_flags, ai_family, ai_socktype, ai_protocol, ai_addrlen;
	uint16_t *ai_canonname;
	unsigned char *ai_addr;
	struct addrinfow *ai_next;
} ADDRINFOW;

int WSAStartup(short wVersionRequested, WSADATA *data)
{
	memset(data, 0, sizeof *data);
	data->wVersion = data->wHighVersion = 0x0202;
	strcpy(data->szDescription, "ws2_32 (getaddrinfo)");
	strcpy(data->szSystemStatus, "Running");
	return 0;
}

int WSACleanup(void)
{
	return 0;
}

/* UTF-16 -> UTF-8 (caller frees) */
static char *utf8(const uint16_t *s)
{
	size_t n = 0;
	while (s[n]) n++;
	char *r = malloc(4 * n + 1), *p = r;
	for (size_t i = 0; i < n; i++) {
		uint32_t c = s[i];
		if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
			c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
		if (c < 0x80) *p++ = c;
		else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 0x3F); }
		else if (c < 0x10000) { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
		else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 0x3F); *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
	}
	*p = 0;
	return r;
}

/* UTF-8 -> UTF-16 (caller frees) */
static uint16_t *utf16(const unsigned char *s)
{
	uint16_t *r = calloc(strlen((const char *)s) + 1, sizeof *r), *p = r;
	while (*s) {
		uint32_t c = *s++;
		int suite = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
		c &= suite ? 0x3F >> suite : 0x7F;
		while (suite-- && (*s & 0xC0) == 0x80) c = c << 6 | (*s++ & 0x3F);
		if (c >= 0x10000) { *p++ = 0xD800 + ((c - 0x10000) >> 10); c = 0xDC00 + (c & 0x3FF); }
		*p++ = c;
	}
	return r;
}

/* EAI_* -> Winsock error codes (WSAHOST_NOT_FOUND...) */
static int code_windows(int eai)
{
	switch (eai) {
	case EAI_NONAME: return 11001;
#ifdef EAI_NODATA
	case EAI_NODATA: return 11004;
#endif
	case EAI_AGAIN: return 11002;
	case EAI_FAMILY: return 10047;
	case EAI_MEMORY: return 8;
	case EAI_BADFLAGS: return 10022;
	case EAI_SERVICE: return 10109;
	case EAI_SOCKTYPE: return 10044;
	default: return 11003;
	}
}

int GetAddrInfoW(const uint16_t *nodename, const uint16_t *servicename, const ADDRINFOW *hints, ADDRINFOW **res)
{
	struct addrinfo h = {0}, *liste, *ai;
	char *noeud = nodename ? utf8(nodename) : NULL, *service = servicename ? utf8(servicename) : NULL;
	if (hints) {
		h.ai_flags = hints->ai_flags & (AI_PASSIVE | AI_CANONNAME | AI_NUMERICHOST);
		h.ai_family = hints->ai_family == AF_INET6_WIN ? AF_INET6 : hints->ai_family;
		h.ai_socktype = hints->ai_socktype;
		h.ai_protocol = hints->ai_protocol;
	}
	int err = getaddrinfo(noeud, service, hints ? &h : NULL, &liste);
	free(noeud);
	free(service);
	*res = NULL;
	if (err)
		return code_windows(err);
	ADDRINFOW **suivant = res;
	for (ai = liste; ai; ai = ai->ai_next) {
		ADDRINFOW *w = calloc(1, sizeof *w);
		w->ai_flags = ai->ai_flags;
		w->ai_family = ai->ai_family == AF_INET6 ? AF_INET6_WIN : ai->ai_family;
		w->ai_socktype = ai->ai_socktype;
		w->ai_protocol = ai->ai_protocol;
		w->ai_addrlen = ai->ai_addrlen;
		if (ai->ai_canonname)
			w->ai_canonname = utf16((const unsigned char *)ai->ai_canonname);
		w->ai_addr = malloc(ai->ai_addrlen);
		memcpy(w->ai_addr, ai->ai_addr, ai->ai_addrlen);
		/* sockaddr family as Windows numbers it (first two bytes, little-endian) */
		w->ai_addr[0] = w->ai_family & 0xFF;
		w->ai_addr[1] = w->ai_family >> 8;
		*suivant = w;
		suivant = &w->ai_next;
	}
	((void (*)(struct addrinfo *))dlsym(RTLD_NEXT, "freeaddrinfo"))(liste);
	return 0;
}

void freeaddrinfo(ADDRINFOW *ai)
{
	while (ai) {
		ADDRINFOW *suivant = ai->ai_next;
		free(ai->ai_canonname);
		free(ai->ai_addr);
		free(ai);
		ai = suivant;
	}
}
