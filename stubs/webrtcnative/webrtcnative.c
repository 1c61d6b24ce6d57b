/* A stand-in for the native WebRTC library (libwebrtcnative): the C exports FileQuickie's
 * WebRTC.Dotnet.fs.cs declares in WebRTCNative, over one loopback TCP link per peer connection,
 * as stubs/SIPSorcery does. Each peer connection listens on 127.0.0.1; its offer or answer names
 * that port and its one host candidate repeats it. The answerer accepts, the offerer connects once
 * it has the answer. Frames on the link: kind (1 byte), channel id (2), length (4), data; host byte
 * order, both ends being this library. Channels opened before the link are announced when it is up.
 * Link events and messages are reported from one reader thread per connection; descriptions,
 * candidates and buffered amounts from the calling thread, before the call returns.
 * No ICE checks, DTLS, SCTP or media. */
#include <arpa/inet.h>
#include <netinet/in.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

typedef void (*on_ice_candidate)(const char *sdpMid, int sdpMLineIndex, const char *candidate);
typedef void (*on_connection_state_change)(void);
typedef void (*on_datachannel)(void *dc);
typedef void (*dc_on_state_change)(int state);
typedef void (*dc_on_message)(int isBinary, const void *data, size_t size);
typedef void (*dc_on_ba_change)(uint64_t bufferedAmount, uint64_t sent);
typedef void (*success_sdp)(const char *sdp);
typedef void (*failure_sdp)(void);
typedef void (*success_set_sdp)(void);
typedef void (*failure_set_sdp)(void);

enum { CONNECTING, OPEN, CLOSING, CLOSED };
enum { F_OPEN, F_ACK, F_TEXT, F_BINARY, F_CLOSE };

typedef struct dc {
	struct pc *pc;
	struct dc *next;
	char *label;
	int id; /* -1 until announced */
	int state;
	dc_on_state_change on_state;
	dc_on_message on_message;
	dc_on_ba_change on_ba;
} dc;

typedef struct pc {
	pthread_mutex_t mu;
	pthread_t reader;
	int started, offerer, remote_offer, gathered, deleted;
	int lfd, fd, port, remote_port;
	unsigned created;
	dc *channels;
	on_ice_candidate on_candidate;
	on_connection_state_change on_state;
	on_datachannel on_channel;
} pc;

static int write_all(int fd, const void *p, size_t n)
{
	for (ssize_t k; n > 0; p = (const char *)p + k, n -= k)
		if ((k = send(fd, p, n, MSG_NOSIGNAL)) <= 0) return -1;
	return 0;
}

static int read_all(int fd, void *p, size_t n)
{
	for (ssize_t k; n > 0; p = (char *)p + k, n -= k)
		if ((k = recv(fd, p, n, 0)) <= 0) return -1;
	return 0;
}

/* Called with the lock held. */
static int write_frame(pc *p, int kind, int id, const void *data, uint32_t size)
{
	unsigned char h[7] = { kind };
	uint16_t i = id;
	memcpy(h + 1, &i, 2);
	memcpy(h + 3, &size, 4);
	return p->fd < 0 || write_all(p->fd, h, 7) || write_all(p->fd, data, size) ? -1 : 0;
}

/* Ids are even on the offerer's side and odd on the answerer's, so both may open channels. */
static void announce(pc *p, dc *d)
{
	d->id = (p->created++ * 2 + !p->offerer) & 0xffff;
	write_frame(p, F_OPEN, d->id, d->label, strlen(d->label));
}

static dc *find(pc *p, int id)
{
	dc *d = p->channels;
	while (d && d->id != id) d = d->next;
	return d;
}

static void *run(void *arg)
{
	pc *p = arg;
	int fd;
	if (p->offerer) {
		struct sockaddr_in a = { .sin_family = AF_INET, .sin_port = htons(p->remote_port), .sin_addr.s_addr = htonl(INADDR_LOOPBACK) };
		fd = socket(AF_INET, SOCK_STREAM, 0);
		if (connect(fd, (struct sockaddr *)&a, sizeof a)) { close(fd); fd = -1; }
	} else fd = accept(p->lfd, NULL, NULL);
	pthread_mutex_lock(&p->mu);
	if (fd < 0 || p->deleted) {
		if (fd >= 0) close(fd);
		pthread_mutex_unlock(&p->mu);
		return NULL;
	}
	p->fd = fd;
	close(p->lfd);
	p->lfd = -1;
	for (dc *d = p->channels; d; d = d->next)
		if (d->id < 0 && d->state == CONNECTING) announce(p, d);
	on_connection_state_change state = p->on_state;
	pthread_mutex_unlock(&p->mu);
	if (state) state();

	unsigned char h[7];
	while (!read_all(fd, h, 7)) {
		uint16_t id;
		uint32_t size;
		memcpy(&id, h + 1, 2);
		memcpy(&size, h + 3, 4);
		char *data = malloc(size + 1);
		if (read_all(fd, data, size)) { free(data); break; }
		data[size] = 0;
		/* Callbacks are copied under the lock and called outside it, so they may send or delete. */
		pthread_mutex_lock(&p->mu);
		dc *d = find(p, id);
		dc_on_state_change on_state = d ? d->on_state : NULL;
		dc_on_message on_message = d ? d->on_message : NULL;
		on_datachannel on_channel = p->on_channel;
		int changed = -1;
		if (h[0] == F_OPEN) {
			d = calloc(1, sizeof *d);
			*d = (dc){ .pc = p, .next = p->channels, .label = strdup(data), .id = id, .state = OPEN };
			p->channels = d;
			write_frame(p, F_ACK, id, "", 0);
		} else if (d && h[0] == F_ACK && d->state == CONNECTING)
			changed = d->state = OPEN;
		else if (d && h[0] == F_CLOSE && d->state != CLOSED)
			changed = d->state = CLOSED;
		pthread_mutex_unlock(&p->mu);
		if (h[0] == F_OPEN && on_channel) on_channel(d);
		else if (changed >= 0 && on_state) on_state(changed);
		else if ((h[0] == F_TEXT || h[0] == F_BINARY) && on_message) on_message(h[0] == F_BINARY, data, size);
		free(data);
	}
	return NULL;
}

/* The port of "m=application PORT " in a description that names 127.0.0.1, or 0. */
static int parse_port(const char *sdp)
{
	const char *m = sdp ? strstr(sdp, "m=application ") : NULL;
	int port = 0;
	if (!m || !strstr(sdp, "c=IN IP4 127.0.0.1") || sscanf(m, "m=application %d ", &port) != 1) return 0;
	return port;
}

static void describe(pc *p, success_sdp success)
{
	char sdp[256];
	snprintf(sdp, sizeof sdp, "v=0\r\no=- 0 0 IN IP4 127.0.0.1\r\ns=-\r\nt=0 0\r\nm=application %d TCP webrtc-datachannel\r\nc=IN IP4 127.0.0.1\r\n", p->port);
	success(sdp);
}

void *createPeerConnection(void)
{
	pc *p = calloc(1, sizeof *p);
	struct sockaddr_in a = { .sin_family = AF_INET, .sin_addr.s_addr = htonl(INADDR_LOOPBACK) };
	socklen_t n = sizeof a;
	pthread_mutex_init(&p->mu, NULL);
	p->fd = -1;
	p->lfd = socket(AF_INET, SOCK_STREAM, 0);
	if (bind(p->lfd, (struct sockaddr *)&a, n) || listen(p->lfd, 1) || getsockname(p->lfd, (struct sockaddr *)&a, &n)) {
		close(p->lfd);
		free(p);
		return NULL;
	}
	p->port = ntohs(a.sin_port);
	return p;
}

/* Stops the reader: the sockets are shut down to wake it, and it is joined before anything is freed. */
void deletePeerConnection(void *pcp)
{
	pc *p = pcp;
	pthread_mutex_lock(&p->mu);
	p->deleted = 1;
	if (p->lfd >= 0) shutdown(p->lfd, SHUT_RDWR);
	if (p->fd >= 0) shutdown(p->fd, SHUT_RDWR);
	pthread_mutex_unlock(&p->mu);
	if (p->started) pthread_join(p->reader, NULL);
	if (p->lfd >= 0) close(p->lfd);
	if (p->fd >= 0) close(p->fd);
	for (dc *d = p->channels, *next; d; d = next) {
		next = d->next;
		free(d->label);
		free(d);
	}
	pthread_mutex_destroy(&p->mu);
	free(p);
}

void registerPCCallbacks(void *pcp, on_ice_candidate candidate, on_connection_state_change state, on_datachannel channel)
{
	pc *p = pcp;
	pthread_mutex_lock(&p->mu);
	p->on_candidate = candidate;
	p->on_state = state;
	p->on_channel = channel;
	pthread_mutex_unlock(&p->mu);
}

void createOffer(void *pcp, success_sdp success, failure_sdp failure)
{
	describe(pcp, success);
}

/* An answer needs the other side's offer first. */
void createAnswer(void *pcp, success_sdp success, failure_sdp failure)
{
	pc *p = pcp;
	if (p->remote_offer) describe(p, success);
	else failure();
}

/* Only this connection's own description is accepted; the first one gathers the one host candidate. */
void setLocalDescription(void *pcp, int isOffer, const char *sdp, success_set_sdp success, failure_set_sdp failure)
{
	pc *p = pcp;
	char candidate[96];
	if (parse_port(sdp) != p->port) { failure(); return; }
	if (!p->gathered && p->on_candidate) {
		p->gathered = 1;
		snprintf(candidate, sizeof candidate, "candidate:1 1 tcp 2130706431 127.0.0.1 %d typ host", p->port);
		p->on_candidate("0", 0, candidate);
	}
	success();
}

/* The offer's side starts accepting, the answer's starts connecting to the port it names. */
void setRemoteDescription(void *pcp, int isOffer, const char *sdp, success_set_sdp success, failure_set_sdp failure)
{
	pc *p = pcp;
	int port = parse_port(sdp);
	if (!port) { failure(); return; }
	pthread_mutex_lock(&p->mu);
	p->remote_offer = isOffer;
	if (!p->started) {
		p->offerer = !isOffer;
		p->remote_port = port;
		p->started = !pthread_create(&p->reader, NULL, run, p);
	}
	pthread_mutex_unlock(&p->mu);
	success();
}

/* The link's endpoint comes from the descriptions; the host candidate only repeats it. */
void addIceCandidate(void *pcp, const char *candidate, const char *sdpMid, int sdpMLineIndex) {}

/* Every channel is ordered: the link is one TCP stream. */
void *createDataChannel(void *pcp, const char *label, int ordered)
{
	pc *p = pcp;
	dc *d = calloc(1, sizeof *d);
	*d = (dc){ .pc = p, .label = strdup(label ? label : ""), .id = -1, .state = CONNECTING };
	pthread_mutex_lock(&p->mu);
	d->next = p->channels;
	p->channels = d;
	if (p->fd >= 0) announce(p, d);
	pthread_mutex_unlock(&p->mu);
	return d;
}

/* The registration is the channel itself: one set of callbacks per channel. */
void *registerDCCallbacks(void *dcp, dc_on_state_change state, dc_on_message message, dc_on_ba_change ba)
{
	dc *d = dcp;
	pthread_mutex_lock(&d->pc->mu);
	d->on_state = state;
	d->on_message = message;
	d->on_ba = ba;
	pthread_mutex_unlock(&d->pc->mu);
	return d;
}

void unRegisterDCCallbacks(void *dcp, void *registration)
{
	registerDCCallbacks(dcp, NULL, NULL, NULL);
}

/* A send on a channel that is not open is dropped. The write is done before this returns, so the
 * buffered amount goes back to 0 at once. */
void sendDC(void *dcp, int isBinary, const void *data, size_t size)
{
	dc *d = dcp;
	pthread_mutex_lock(&d->pc->mu);
	int sent = d->state == OPEN && !write_frame(d->pc, isBinary ? F_BINARY : F_TEXT, d->id, data, size);
	dc_on_ba_change ba = d->on_ba;
	pthread_mutex_unlock(&d->pc->mu);
	if (sent && ba) ba(0, size);
}

/* Closes both ends: the state callback reports closed here and on the other side. */
void closeDC(void *dcp)
{
	dc *d = dcp;
	pthread_mutex_lock(&d->pc->mu);
	int was = d->state;
	if (was == OPEN) write_frame(d->pc, F_CLOSE, d->id, "", 0);
	d->state = CLOSED;
	dc_on_state_change on_state = d->on_state;
	pthread_mutex_unlock(&d->pc->mu);
	if (was != CLOSED && on_state) on_state(CLOSED);
}

int getDCReadyState(void *dcp)
{
	dc *d = dcp;
	pthread_mutex_lock(&d->pc->mu);
	int state = d->state;
	pthread_mutex_unlock(&d->pc->mu);
	return state;
}

const char *getDCLabel(void *dcp)
{
	return ((dc *)dcp)->label;
}

void deleteDC(void *pcp, void *dcp)
{
	pc *p = pcp;
	dc *d = dcp;
	pthread_mutex_lock(&p->mu);
	for (dc **q = &p->channels; *q; q = &(*q)->next)
		if (*q == d) { *q = d->next; break; }
	pthread_mutex_unlock(&p->mu);
	free(d->label);
	free(d);
}
