/* Types one character into the focused accessible editable text through AT-SPI. */
#include <stdint.h>
#include <stdlib.h>
#include <atspi/atspi.h>
#include <gio/gio.h>

#define EXPORT __attribute__((visibility("default")))

GDBusConnection *ru_bus_open(void);
typedef int (*RuAdmission)(void);
typedef struct { int unused; } Accessible;

static int has(AtspiAccessible *obj, AtspiStateType state) {
  AtspiStateSet *set = atspi_accessible_get_state_set(obj);
  int r = set && atspi_state_set_contains(set, state);
  if (set) g_object_unref(set);
  return r;
}

/* Depth-first search for a focused descendant, for toolkits without the Collection interface. */
static AtspiAccessible *walk(AtspiAccessible *obj, int depth, int *budget) {
  int n = atspi_accessible_get_child_count(obj, NULL);
  for (int i = 0; i < n && depth < 64 && --*budget > 0; i++) {
    AtspiAccessible *child = atspi_accessible_get_child_at_index(obj, i, NULL), *found;
    if (!child) continue;
    if (has(child, ATSPI_STATE_FOCUSED)) return child;
    found = walk(child, depth + 1, budget);
    g_object_unref(child);
    if (found) return found;
  }
  return NULL;
}

static AtspiAccessible *focused_in(AtspiAccessible *window) {
  AtspiCollection *collection = atspi_accessible_get_collection_iface(window);
  if (collection) {
    AtspiStateSet *states = atspi_state_set_new(NULL);
    atspi_state_set_add(states, ATSPI_STATE_FOCUSED);
    AtspiMatchRule *rule = atspi_match_rule_new(states, ATSPI_Collection_MATCH_ALL, NULL, ATSPI_Collection_MATCH_ALL,
      NULL, ATSPI_Collection_MATCH_ALL, NULL, ATSPI_Collection_MATCH_ALL, FALSE);
    GError *error = NULL;
    GArray *found = atspi_collection_get_matches(collection, rule, ATSPI_Collection_SORT_ORDER_CANONICAL, 1, TRUE, &error);
    g_object_unref(rule); g_object_unref(states); g_object_unref(collection);
    if (!error) {
      AtspiAccessible *obj = found && found->len ? g_object_ref(g_array_index(found, AtspiAccessible *, 0)) : NULL;
      if (found) { for (guint i = 0; i < found->len; i++) g_object_unref(g_array_index(found, AtspiAccessible *, i)); g_array_free(found, TRUE); }
      return obj;
    }
    g_error_free(error);
  }
  int budget = 5000;
  return walk(window, 0, &budget);
}

/* The focused object inside the active top-level window of any application. */
static AtspiAccessible *focused(void) {
  AtspiAccessible *desktop = atspi_get_desktop(0), *result = NULL;
  int apps = atspi_accessible_get_child_count(desktop, NULL);
  for (int a = 0; a < apps && !result; a++) {
    AtspiAccessible *app = atspi_accessible_get_child_at_index(desktop, a, NULL);
    if (!app) continue;
    int windows = atspi_accessible_get_child_count(app, NULL);
    for (int w = 0; w < windows && !result; w++) {
      AtspiAccessible *window = atspi_accessible_get_child_at_index(app, w, NULL);
      if (!window) continue;
      if (has(window, ATSPI_STATE_ACTIVE)) result = focused_in(window);
      g_object_unref(window);
    }
    g_object_unref(app);
  }
  g_object_unref(desktop);
  return result;
}

/* libatspi aborts the process when it cannot reach the accessibility bus, so that is checked first. */
static int a11y_bus(void) {
  GDBusConnection *bus = ru_bus_open();
  if (!bus) return 0;
  GVariant *r = g_dbus_connection_call_sync(bus, "org.a11y.Bus", "/org/a11y/bus", "org.a11y.Bus", "GetAddress", NULL,
    G_VARIANT_TYPE("(s)"), G_DBUS_CALL_FLAGS_NONE, 1500, NULL, NULL);
  if (r) g_variant_unref(r);
  g_dbus_connection_close_sync(bus, NULL, NULL);
  g_object_unref(bus);
  return r != NULL;
}

EXPORT void *RuAccessibleTextOpen(void) {
  if (!a11y_bus()) return NULL;
  atspi_init(); /* returns 1 when already initialised; libatspi does not support re-initialising */
  atspi_set_timeout(1000, 3000);
  AtspiAccessible *desktop = atspi_get_desktop(0);
  GError *error = NULL;
  atspi_accessible_get_child_count(desktop, &error);
  g_object_unref(desktop);
  if (error) { g_error_free(error); return NULL; }
  return calloc(1, sizeof(Accessible));
}

/* 1 inserted, 0 no accessible focus, 2 focus not editable, -2 not admitted, -1 insertion failed. */
EXPORT int RuAccessibleTextScalar(void *handle, uint32_t scalar, RuAdmission admitted) {
  if (!handle || scalar > 0x10FFFF || (scalar >= 0xD800 && scalar <= 0xDFFF)) return -1;
  AtspiAccessible *obj = focused();
  if (!obj) return 0;
  int result = 2;
  AtspiEditableText *editable = has(obj, ATSPI_STATE_EDITABLE) ? atspi_accessible_get_editable_text_iface(obj) : NULL;
  AtspiText *text = editable ? atspi_accessible_get_text_iface(obj) : NULL;
  if (text) {
    char utf8[8];
    int length = g_unichar_to_utf8(scalar, utf8);
    utf8[length] = 0;
    GError *error = NULL;
    int caret = atspi_text_get_caret_offset(text, &error);
    if (error) { g_error_free(error); result = 0; }
    else if (!admitted || !admitted()) result = -2;
    else {
      result = atspi_editable_text_insert_text(editable, caret, utf8, length, &error) ? 1 : -1;
      if (error) { g_error_free(error); result = -1; }
    }
  }
  if (text) g_object_unref(text);
  if (editable) g_object_unref(editable);
  g_object_unref(obj);
  return result;
}

EXPORT void RuAccessibleTextClose(void *handle) { free(handle); }
