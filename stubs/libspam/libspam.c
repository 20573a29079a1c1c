/* Stand-in for libspam, the suite's native Bayesian tokenizer behind LibSpamNET.LibSpam; mapped in
 * through <dllmap> in LibSpamNET.dll.config.
 * A filter collects the tokens of the message text it is handed (runs of at most 64 bytes between
 * white space and the characters <>()[]{},;") with their counts. flush_db adds the collected ham and
 * spam tokens to the two token files, one "token<TAB>count" line each, sorted, and empties the filters. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <ctype.h>

#define MAXTOKEN 64

typedef struct { char *token; long count; } Entry;
typedef struct { Entry *entries; size_t used, cap; } Table;
/* 48 bytes, as LibSpam.CSpamFilter; the managed side hands in zeroed memory, an empty filter */
typedef union { Table t; char size[48]; } CSpamFilter;
/* the spam filter at offset 0, the ham filter at offset 48 */
typedef struct { CSpamFilter spam; CSpamFilter ham; } LibSpamNative;

static size_t hash(const char *s, size_t len)
{
	size_t h = 5381;
	while (len--) h = h * 33 + (unsigned char)*s++;
	return h;
}

static Entry *slot(Entry *entries, size_t cap, const char *tok, size_t len)
{
	size_t i = hash(tok, len) & (cap - 1);
	while (entries[i].token && (strlen(entries[i].token) != len || memcmp(entries[i].token, tok, len)))
		i = (i + 1) & (cap - 1);
	return &entries[i];
}

static int add(Table *t, const char *tok, size_t len, long count)
{
	Entry *e;
	if (2 * (t->used + 1) > t->cap) {
		size_t cap = t->cap ? 2 * t->cap : 256, i;
		Entry *n = calloc(cap, sizeof(Entry));
		if (!n) return -1;
		for (i = 0; i < t->cap; i++)
			if (t->entries[i].token)
				*slot(n, cap, t->entries[i].token, strlen(t->entries[i].token)) = t->entries[i];
		free(t->entries);
		t->entries = n;
		t->cap = cap;
	}
	e = slot(t->entries, t->cap, tok, len);
	if (!e->token) {
		if (!(e->token = malloc(len + 1))) return -1;
		memcpy(e->token, tok, len);
		e->token[len] = 0;
		t->used++;
	}
	e->count += count;
	return 0;
}

static void clear(Table *t)
{
	size_t i;
	for (i = 0; i < t->cap; i++) free(t->entries[i].token);
	free(t->entries);
	memset(t, 0, sizeof *t);
}

static int bytoken(const void *a, const void *b)
{
	return strcmp(((const Entry *)a)->token, ((const Entry *)b)->token);
}

/* Adds the tokens already in the file to the filter, writes them all back and empties the filter. */
static int flush_file(Table *t, const char *file)
{
	char path[4096], line[4096], *p, *tab;
	Entry *sorted;
	size_t i, n = 0;
	FILE *f;
	int result = 0;
	snprintf(path, sizeof path, "%s", file);
	for (p = path; *p; p++) if (*p == '\\') *p = '/';
	if ((f = fopen(path, "r")) != NULL) {
		while (fgets(line, sizeof line, f))
			if ((tab = strchr(line, '\t')) != NULL && tab > line)
				if (add(t, line, (size_t)(tab - line), atol(tab + 1))) result = -1;
		fclose(f);
	}
	if (result || !(f = fopen(path, "w")))
		return -1;
	sorted = malloc((t->used + 1) * sizeof(Entry));
	if (!sorted) { fclose(f); return -1; }
	for (i = 0; i < t->cap; i++)
		if (t->entries[i].token) sorted[n++] = t->entries[i];
	qsort(sorted, n, sizeof(Entry), bytoken);
	for (i = 0; i < n; i++)
		fprintf(f, "%s\t%ld\n", sorted[i].token, sorted[i].count);
	free(sorted);
	if (fclose(f)) result = -1;
	clear(t);
	return result;
}

void cpp_extract_tokens_from_message(CSpamFilter *filter, const char *msg, unsigned int length)
{
	unsigned int i, start = 0;
	for (i = 0; i <= length; i++) {
		unsigned char c = i < length ? (unsigned char)msg[i] : 0;
		if (c == 0 || isspace(c) || strchr("<>()[]{},;\"", c)) {
			if (i > start && i - start <= MAXTOKEN)
				add(&filter->t, msg + start, i - start, 1);
			start = i + 1;
		}
	}
}

int __pclsLibSpam_flush_db(LibSpamNative *native, const char *hamfile, const char *spamfile)
{
	int ham, spam;
	if (!native || !hamfile || !spamfile) return -1;
	ham = flush_file(&native->ham.t, hamfile);
	spam = flush_file(&native->spam.t, spamfile);
	return ham || spam ? -1 : 0;
}

void __pclsLibSpam_release(LibSpamNative *native)
{
	clear(&native->spam.t);
	clear(&native->ham.t);
}
