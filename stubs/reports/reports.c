/* Stand-in for reports.dll, the suite's native digest report generator behind MEDigest's
 * DigestInterop, mapped in through <dllmap> in MEDigest.dll.config. The digest calls build a
 * RECIPIENT element from what they are handed: the user's address, the period (the OLE Automation
 * dates as yyyy-mm-ddThh:mm:ss) and one element for each part the flags ask for. GetUserList gives
 * the listed users when including, and the known users less the listed ones when excluding; the
 * known users are the lines of knownusers.txt in this library's folder. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <libgen.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <ctype.h>
#include <time.h>

typedef struct {
	double dStartDate;
	double dEndDate;
	unsigned char bSpamList;
	unsigned char bIncludeUsers;
	unsigned char bSpamDistribution;
	unsigned char bTotals;
	const char *lpUserList;
} DigestContextStructure;

typedef struct {
	const char *userAddress;
	char *xmlData;
} UserData;

typedef struct {
	char *xmlData;
} AdminData;

typedef struct {
	char *s;
	size_t len, cap;
} buf_t;

static void append(buf_t *b, const char *s)
{
	size_t n = strlen(s);
	if (b->len + n + 1 > b->cap) {
		b->cap = (b->len + n + 1) * 2;
		b->s = realloc(b->s, b->cap);
	}
	memcpy(b->s + b->len, s, n + 1);
	b->len += n;
}

static void append_escaped(buf_t *b, const char *s)
{
	char c[2] = { 0, 0 };
	for (; *s; s++) {
		switch (*s) {
		case '&': append(b, "&amp;"); break;
		case '<': append(b, "&lt;"); break;
		case '>': append(b, "&gt;"); break;
		case '"': append(b, "&quot;"); break;
		default: c[0] = *s; append(b, c);
		}
	}
}

static void append_date(buf_t *b, double oadate)
{
	/* OLE Automation dates count days from 1899-12-30; 25569 of them is 1970-01-01. They hold
	 * milliseconds, so those are rounded before the seconds are taken. */
	time_t t = (time_t)((long long)((oadate - 25569.0) * 86400000.0 + 0.5) / 1000);
	struct tm tm;
	char s[32];
	gmtime_r(&t, &tm);
	strftime(s, sizeof s, "%Y-%m-%dT%H:%M:%S", &tm);
	append(b, s);
}

static char *digest_xml(const DigestContextStructure *ctx, const char *address)
{
	buf_t b = { NULL, 0, 0 };
	append(&b, "<RECIPIENT");
	if (address) {
		append(&b, " address=\"");
		append_escaped(&b, address);
		append(&b, "\"");
	}
	append(&b, "><PERIOD start=\"");
	append_date(&b, ctx->dStartDate);
	append(&b, "\" end=\"");
	append_date(&b, ctx->dEndDate);
	append(&b, "\"/>");
	if (ctx->bTotals) append(&b, "<TOTALS/>");
	if (ctx->bSpamDistribution) append(&b, "<SPAMDISTRIBUTION/>");
	if (ctx->bSpamList) append(&b, "<SPAMLIST/>");
	append(&b, "</RECIPIENT>");
	return b.s;
}

int GetAdminDigestXML(DigestContextStructure *ctx, AdminData *data)
{
	data->xmlData = digest_xml(ctx, NULL);
	return 0;
}

int GetUserDigestXML(DigestContextStructure *ctx, UserData *data)
{
	if (!data->userAddress) return -1;
	data->xmlData = digest_xml(ctx, data->userAddress);
	return 0;
}

int FreeAdminDigestData(AdminData *data)
{
	free(data->xmlData);
	data->xmlData = NULL;
	return 0;
}

int FreeUserDigestData(UserData *data)
{
	free(data->xmlData);
	data->xmlData = NULL;
	return 0;
}

static char *trim(char *s)
{
	char *e;
	while (isspace((unsigned char)*s)) s++;
	e = s + strlen(s);
	while (e > s && isspace((unsigned char)e[-1])) *--e = 0;
	return s;
}

/* 1 when user is one of the ';'-separated addresses in list, compared without case. */
static int listed(const char *user, const char *list)
{
	char *copy = strdup(list), *save = NULL, *item;
	int found = 0;
	for (item = strtok_r(copy, ";", &save); item && !found; item = strtok_r(NULL, ";", &save))
		found = strcasecmp(trim(item), user) == 0;
	free(copy);
	return found;
}

char *GetUserList(int bIncludeUsers, const char *lpszUsersList)
{
	Dl_info info;
	char path[4096], line[1024];
	buf_t b = { NULL, 0, 0 };
	FILE *f;

	if (!lpszUsersList) lpszUsersList = "";
	if (bIncludeUsers)
		return strdup(lpszUsersList);

	if (!dladdr((void *)GetUserList, &info)) return NULL;
	snprintf(line, sizeof line, "%s", info.dli_fname);
	snprintf(path, sizeof path, "%s/knownusers.txt", dirname(line));
	if (!(f = fopen(path, "r"))) return NULL;
	append(&b, "");
	while (fgets(line, sizeof line, f)) {
		char *user = trim(line);
		if (!*user || listed(user, lpszUsersList)) continue;
		if (b.len) append(&b, ";");
		append(&b, user);
	}
	fclose(f);
	return b.s;
}

void FreeUserList(char *userList)
{
	free(userList);
}
