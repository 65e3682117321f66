/* Session-bus helpers: tray presence, service lifetime across bus loss, a11y status. */
#include <stdio.h>
#include <stdlib.h>
#include <unistd.h>
#include <sys/stat.h>
#include <gio/gio.h>

#define EXPORT __attribute__((visibility("default")))

/* Private connection to the session bus: $DBUS_SESSION_BUS_ADDRESS, else $XDG_RUNTIME_DIR/bus;
   never autolaunches. NULL without a bus. */
GDBusConnection *ru_bus_open(void) {
  const char *address = getenv("DBUS_SESSION_BUS_ADDRESS"), *runtime = getenv("XDG_RUNTIME_DIR");
  char fallback[4200];
  struct stat st;
  if (!address || !*address) {
    if (!runtime || !*runtime) return NULL;
    snprintf(fallback, sizeof fallback, "%s/bus", runtime);
    if (stat(fallback, &st) != 0 || !S_ISSOCK(st.st_mode)) return NULL;
    char *escaped = g_dbus_address_escape_value(fallback);
    snprintf(fallback, sizeof fallback, "unix:path=%s", escaped);
    g_free(escaped);
    address = fallback;
  }
  return g_dbus_connection_new_for_address_sync(address,
    G_DBUS_CONNECTION_FLAGS_AUTHENTICATION_CLIENT | G_DBUS_CONNECTION_FLAGS_MESSAGE_BUS_CONNECTION, NULL, NULL, NULL);
}

static void ru_bus_close(GDBusConnection *bus) {
  g_dbus_connection_close_sync(bus, NULL, NULL);
  g_object_unref(bus);
}

/* Reads one property; NULL on failure. */
static GVariant *get(GDBusConnection *bus, const char *name, const char *path, const char *iface, const char *prop,
                     GDBusCallFlags flags, int timeout) {
  GVariant *v = g_dbus_connection_call_sync(bus, name, path, "org.freedesktop.DBus.Properties", "Get",
    g_variant_new("(ss)", iface, prop), G_VARIANT_TYPE("(v)"), flags, timeout, NULL, NULL);
  GVariant *inner = NULL;
  if (v) { g_variant_get(v, "(v)", &inner); g_variant_unref(v); }
  return inner;
}

/* 1 if a StatusNotifierWatcher is running and reports a registered host. */
EXPORT int RuTrayAvailable(void) {
  GDBusConnection *bus = ru_bus_open();
  if (!bus) return 0;
  GVariant *v = get(bus, "org.kde.StatusNotifierWatcher", "/StatusNotifierWatcher", "org.kde.StatusNotifierWatcher",
    "IsStatusNotifierHostRegistered", G_DBUS_CALL_FLAGS_NO_AUTO_START, 1000);
  int ok = v && g_variant_is_of_type(v, G_VARIANT_TYPE_BOOLEAN) && g_variant_get_boolean(v);
  if (v) g_variant_unref(v);
  ru_bus_close(bus);
  return ok;
}

/* GLib's shared session connection exits the process when the bus goes away (logout); keep one
   with exit-on-close off for the life of the service. The environment fallbacks mirror
   HostProcess.cs, which only changes the managed copy of the environment. */
EXPORT int RuHostSessionBusLifetime(void) {
  static GDBusConnection *kept;
  char value[128];
  unsigned uid = (unsigned)geteuid();
  const char *runtime = getenv("XDG_RUNTIME_DIR"), *address = getenv("DBUS_SESSION_BUS_ADDRESS");
  if (!runtime || !*runtime) { snprintf(value, sizeof value, "/run/user/%u", uid); setenv("XDG_RUNTIME_DIR", value, 1); }
  if (!address || !*address) { snprintf(value, sizeof value, "unix:path=/run/user/%u/bus", uid); setenv("DBUS_SESSION_BUS_ADDRESS", value, 1); }
  if (!kept && (kept = g_bus_get_sync(G_BUS_TYPE_SESSION, NULL, NULL)))
    g_dbus_connection_set_exit_on_close(kept, FALSE);
  return 1;
}

/* org.a11y.Status.IsEnabled on the session bus (org.a11y.Bus is D-Bus activatable). */
EXPORT int RuAccessibleTextEnabled(void) {
  GDBusConnection *bus = ru_bus_open();
  if (!bus) return 0;
  GVariant *v = get(bus, "org.a11y.Bus", "/org/a11y/bus", "org.a11y.Status", "IsEnabled", G_DBUS_CALL_FLAGS_NONE, 1500);
  int ok = v && g_variant_is_of_type(v, G_VARIANT_TYPE_BOOLEAN) && g_variant_get_boolean(v);
  if (v) g_variant_unref(v);
  ru_bus_close(bus);
  return ok;
}

EXPORT int RuAccessibleTextEnable(void) {
  GDBusConnection *bus = ru_bus_open();
  if (!bus) return 0;
  GVariant *r = g_dbus_connection_call_sync(bus, "org.a11y.Bus", "/org/a11y/bus", "org.freedesktop.DBus.Properties", "Set",
    g_variant_new("(ssv)", "org.a11y.Status", "IsEnabled", g_variant_new_boolean(TRUE)), NULL, G_DBUS_CALL_FLAGS_NONE, 5000, NULL, NULL);
  if (r) g_variant_unref(r);
  ru_bus_close(bus);
  return r != NULL;
}
