/*
 * Stand-in for libinch-gui.so, the GUI Presenter's native SDL/Pango renderer (the touch display of
 * the charge point), for runs without a display.
 *
 * It exports the functions Gui.Presenter's Window.cs imports with the same struct layouts. Instead of
 * drawing, it prints each screen it is given to stdout (background, icon, buttons, carousel and the
 * labels with id, kind, rect and text). Instead of a touch panel it reads lines from the FIFO named
 * by INCH_GUI_FIFO, or from stdin when that is unset, and turns them into events:
 *   button NAME|BIT   TouchDown/TouchUp with that ButtonFlag (ok, back, backfrompopup,
 *                     changelanguage, close, help, fast, smart, left, right, frame, or a number)
 *   label N           TouchDown/TouchUp on the label with id N
 *   touch X Y         TouchDown/TouchUp at X,Y: the top-most label with an id there, else blank
 *   blank             TouchDown/TouchUp on no button and no label
 *   quit              a Quit event
 */
#include <ctype.h>
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))

typedef struct { int x, y, w, h; } Rect;
typedef struct { unsigned char r, g, b, a; } Colour;

typedef struct {
    int flavour;                      /* 0 G7, 1 G7v2, 2 G6P */
    char plain_font[100], title_font[100], data_font[100], toggle_font[100];
    int button_offset_y, qr_padding, icon_y, button_y, carousel_y, carousel_stride;
    double arc_start, arc_length;
    Colour arc_power, arc_target, arc_limit;
} RendererConfig;                     /* 464 bytes */

typedef struct {
    Rect rect;
    const char *text;
    double value, target, limit;
    int kind, align, style;
    Colour colour;
    int flags, id;
} NativeLabel;                        /* 72 bytes */

typedef struct { int kind, x, y, button_flag, label_id; } Event;  /* 20 bytes */

enum { EV_QUIT, EV_RESIZED, EV_MOTION, EV_TOUCH_UP, EV_TOUCH_DOWN, EV_USER };

_Static_assert(sizeof(RendererConfig) == 464, "RendererConfig layout");
_Static_assert(sizeof(NativeLabel) == 72 || sizeof(void *) == 4, "NativeLabel layout");
_Static_assert(sizeof(Event) == 20, "Event layout");

static const char *const button_names[] = {
    "ok", "back", "backfrompopup", "changelanguage", "close", "help",
    "fast", "smart", "left", "right", "frame"
};
#define N_BUTTONS (int)(sizeof(button_names) / sizeof(button_names[0]))
static const char *const kind_names[] = { "Text", "Icon", "QR", "Slider" };
static const char *const style_names[] = { "Plain", "Title", "Data", "Toggle" };
static const char *const align_names[] = { "Centre", "Left", "Right" };

/* the screen last given, copied during the call */
typedef struct {
    char *bg, *icon;
    NativeLabel *labels;
    int n_labels, car_idx, car_size, buttons;
} Screen;

static Screen pending, shown;
static int any_shown;
static int width, height;
static char **frames_seen;            /* backgrounds already printed for the shown screen */
static int n_frames_seen;

#define QUEUE_SIZE 256
static Event queue[QUEUE_SIZE];
static int q_head, q_len;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_t reader;
static int reader_started;

static char *dup_str(const char *s) { return s ? strdup(s) : NULL; }
static int str_eq(const char *a, const char *b) { return a == b || (a && b && strcmp(a, b) == 0); }

static void free_screen(Screen *s)
{
    for (int i = 0; i < s->n_labels; i++)
        free((char *)s->labels[i].text);
    free(s->labels);
    free(s->bg);
    free(s->icon);
    memset(s, 0, sizeof(*s));
}

static void copy_screen(Screen *dst, const Screen *src)
{
    free_screen(dst);
    *dst = *src;
    dst->bg = dup_str(src->bg);
    dst->icon = dup_str(src->icon);
    dst->labels = src->n_labels ? calloc(src->n_labels, sizeof(NativeLabel)) : NULL;
    for (int i = 0; i < src->n_labels; i++) {
        dst->labels[i] = src->labels[i];
        dst->labels[i].text = dup_str(src->labels[i].text);
    }
}

/* everything but the background, which animations change frame by frame */
static int same_content(const Screen *a, const Screen *b)
{
    if (!str_eq(a->icon, b->icon) || a->n_labels != b->n_labels || a->buttons != b->buttons
        || a->car_idx != b->car_idx || a->car_size != b->car_size)
        return 0;
    for (int i = 0; i < a->n_labels; i++) {
        const NativeLabel *x = &a->labels[i], *y = &b->labels[i];
        if (x->id != y->id || x->kind != y->kind || x->flags != y->flags || x->value != y->value
            || x->target != y->target || x->limit != y->limit || !str_eq(x->text, y->text)
            || memcmp(&x->rect, &y->rect, sizeof(Rect)) != 0)
            return 0;
    }
    return 1;
}

static void print_image(const char *name)
{
    if (!name)
        fputs("-", stdout);
    else if (strncmp(name, "data://", 7) == 0)
        printf("data://<%zu bytes>", strlen(name) - 7);
    else
        fputs(name, stdout);
}

static void print_buttons(int flags)
{
    int any = 0;
    for (int i = 0; i < N_BUTTONS; i++)
        if (flags & (1 << i)) {
            printf("%s%s", any ? "|" : "", button_names[i]);
            any = 1;
        }
    if (!any)
        fputs("none", stdout);
}

static void print_text(const char *s)
{
    putchar('"');
    for (; s && *s; s++) {
        if (*s == '\n') fputs("\\n", stdout);
        else if (*s == '"') fputs("\\\"", stdout);
        else putchar(*s);
    }
    putchar('"');
}

static void remember_frame(const char *bg)
{
    frames_seen = realloc(frames_seen, (n_frames_seen + 1) * sizeof(char *));
    frames_seen[n_frames_seen++] = dup_str(bg);
}

static void print_screen(const Screen *s)
{
    printf("[inch-gui] screen %dx%d bg=", width, height);
    print_image(s->bg);
    fputs(" icon=", stdout);
    print_image(s->icon);
    fputs(" buttons=", stdout);
    print_buttons(s->buttons);
    if (s->car_size > 0)
        printf(" carousel=%d/%d", s->car_idx + 1, s->car_size);
    putchar('\n');
    for (int i = 0; i < s->n_labels; i++) {
        const NativeLabel *l = &s->labels[i];
        printf("[inch-gui]   label id=%d %s rect=%d,%d,%d,%d %s/%s",
               l->id, l->kind >= 0 && l->kind < 4 ? kind_names[l->kind] : "?",
               l->rect.x, l->rect.y, l->rect.w, l->rect.h,
               l->style >= 0 && l->style < 4 ? style_names[l->style] : "?",
               l->align >= 0 && l->align < 3 ? align_names[l->align] : "?");
        if (l->flags)
            printf(" flags=0x%x", l->flags);
        if (l->kind == 3)
            printf(" value=%g target=%g limit=%g", l->value, l->target, l->limit);
        putchar(' ');
        if (l->kind == 1 || l->kind == 2)
            print_image(l->text);
        else
            print_text(l->text);
        putchar('\n');
    }
    fflush(stdout);
}

static void push_event(int kind, int x, int y, int button, int label)
{
    pthread_mutex_lock(&lock);
    if (q_len < QUEUE_SIZE) {
        Event *e = &queue[(q_head + q_len++) % QUEUE_SIZE];
        e->kind = kind; e->x = x; e->y = y; e->button_flag = button; e->label_id = label;
    }
    pthread_mutex_unlock(&lock);
}

static void push_touch(int x, int y, int button, int label)
{
    push_event(EV_TOUCH_DOWN, x, y, button, label);
    push_event(EV_TOUCH_UP, x, y, button, label);
}

/* the top-most (last drawn) label with an id that holds the point */
static int label_at(int x, int y)
{
    int id = 0;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < shown.n_labels; i++) {
        const Rect *r = &shown.labels[i].rect;
        if (shown.labels[i].id != 0 && x >= r->x && x < r->x + r->w && y >= r->y && y < r->y + r->h)
            id = shown.labels[i].id;
    }
    pthread_mutex_unlock(&lock);
    return id;
}

static void handle_line(char *line)
{
    char word[64] = "", arg[64] = "";
    int x, y;
    if (sscanf(line, "%63s %63s", word, arg) < 1)
        return;
    if (strcasecmp(word, "quit") == 0) {
        push_event(EV_QUIT, 0, 0, 0, 0);
    } else if (strcasecmp(word, "blank") == 0) {
        push_touch(0, 0, 0, 0);
    } else if (strcasecmp(word, "label") == 0 && isdigit((unsigned char)arg[0])) {
        push_touch(0, 0, 0, atoi(arg));
    } else if (strcasecmp(word, "touch") == 0 && sscanf(line, "%*s %d %d", &x, &y) == 2) {
        push_touch(x, y, 0, label_at(x, y));
    } else if (strcasecmp(word, "button") == 0 && arg[0]) {
        int flag = isdigit((unsigned char)arg[0]) ? (int)strtol(arg, NULL, 0) : 0;
        for (int i = 0; i < N_BUTTONS && !flag; i++)
            if (strcasecmp(arg, button_names[i]) == 0)
                flag = 1 << i;
        if (flag)
            push_touch(0, 0, flag, 0);
        else
            fprintf(stderr, "[inch-gui] unknown button %s\n", arg);
    } else {
        fprintf(stderr, "[inch-gui] unknown input: %s", line);
    }
}

static void *read_input(void *unused)
{
    (void)unused;
    const char *fifo = getenv("INCH_GUI_FIFO");
    char line[256];
    for (;;) {
        FILE *in = stdin;
        if (fifo && *fifo) {
            in = fopen(fifo, "r");    /* waits for a writer; reopened after each one closes */
            if (!in) {
                fprintf(stderr, "[inch-gui] cannot open %s: %s\n", fifo, strerror(errno));
                return NULL;
            }
        }
        while (fgets(line, sizeof line, in))
            handle_line(line);
        if (in == stdin)
            return NULL;
        fclose(in);
    }
}

EXPORT void inchInitSDL(void)
{
    if (!reader_started && pthread_create(&reader, NULL, read_input, NULL) == 0) {
        pthread_detach(reader);
        reader_started = 1;
    }
}

EXPORT void inchQuitSDL(void)
{
    printf("[inch-gui] quit\n");
    fflush(stdout);
}

EXPORT void inchCreateWindow(int w, int h, const RendererConfig *config)
{
    width = w;
    height = h;
    printf("[inch-gui] window %dx%d flavour=%d fonts=\"%.100s\"/\"%.100s\"/\"%.100s\"/\"%.100s\"\n",
           w, h, config->flavour, config->plain_font, config->title_font, config->data_font,
           config->toggle_font);
    fflush(stdout);
}

EXPORT void inchDestroyWindow(void)
{
    pthread_mutex_lock(&lock);
    free_screen(&pending);
    free_screen(&shown);
    pthread_mutex_unlock(&lock);
}

EXPORT int inchSurfaceWidth(void) { return width; }
EXPORT int inchSurfaceHeight(void) { return height; }

EXPORT void inchSetScreen(int index, int hasBg, const char *bg, int hasIcon, const char *icon,
                          int hasLabels, const NativeLabel *labels, int n, int hasCarousel,
                          int carIdx, int carSize, int hasButtons, int buttonFlags)
{
    (void)index;
    Screen s = pending;
    if (hasBg) s.bg = (char *)bg;
    if (hasIcon) s.icon = (char *)icon;
    if (hasLabels) { s.labels = (NativeLabel *)labels; s.n_labels = labels ? n : 0; }
    if (hasCarousel) { s.car_idx = carIdx; s.car_size = carSize; }
    if (hasButtons) s.buttons = buttonFlags;
    Screen copy = {0};
    copy_screen(&copy, &s);           /* the caller's strings and labels live only for the call */
    pthread_mutex_lock(&lock);
    free_screen(&pending);
    pending = copy;
    pthread_mutex_unlock(&lock);
}

EXPORT void inchPresent(int offset)
{
    (void)offset;
    pthread_mutex_lock(&lock);
    if (!any_shown || !same_content(&pending, &shown)) {
        any_shown = 1;
        for (int i = 0; i < n_frames_seen; i++)
            free(frames_seen[i]);
        n_frames_seen = 0;
        print_screen(&pending);
        remember_frame(pending.bg);
    } else if (!str_eq(pending.bg, shown.bg)) {
        int seen = 0;
        for (int i = 0; i < n_frames_seen && !seen; i++)
            seen = str_eq(frames_seen[i], pending.bg);
        if (!seen) {                  /* each animation frame is printed once */
            fputs("[inch-gui] frame bg=", stdout);
            print_image(pending.bg);
            putchar('\n');
            fflush(stdout);
            remember_frame(pending.bg);
        }
    }
    copy_screen(&shown, &pending);
    pthread_mutex_unlock(&lock);
}

EXPORT int inchPollEvents(Event *out, int max)
{
    int n = 0;
    pthread_mutex_lock(&lock);
    while (n < max && q_len > 0) {
        out[n++] = queue[q_head];
        q_head = (q_head + 1) % QUEUE_SIZE;
        q_len--;
    }
    pthread_mutex_unlock(&lock);
    return n;
}

EXPORT void inchPushUserEvent(void)
{
    push_event(EV_USER, 0, 0, 0, 0);
}
