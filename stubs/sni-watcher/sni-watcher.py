#!/usr/bin/python3
# Stands in for a desktop's tray (the StatusNotifierWatcher with a tray host registered) on the
# session bus, for checks and tests only: it lists the tray items that register and drops an item
# when its owner leaves the bus.
from gi.repository import Gio, GLib

XML = """<node><interface name="org.kde.StatusNotifierWatcher">
<method name="RegisterStatusNotifierItem"><arg type="s" direction="in"/></method>
<method name="RegisterStatusNotifierHost"><arg type="s" direction="in"/></method>
<property name="RegisteredStatusNotifierItems" type="as" access="read"/>
<property name="IsStatusNotifierHostRegistered" type="b" access="read"/>
<property name="ProtocolVersion" type="i" access="read"/>
</interface></node>"""
IFACE, PATH = "org.kde.StatusNotifierWatcher", "/StatusNotifierWatcher"
bus = Gio.bus_get_sync(Gio.BusType.SESSION)
items = {}  # item -> owner's unique name


def call(conn, sender, path, iface, method, args, invocation):
    if method == "RegisterStatusNotifierItem":
        # An item may register by bus name or by object path on the caller's connection.
        item = sender + args[0] if args[0].startswith("/") else args[0]
        items[item] = sender
    invocation.return_value(None)


def prop(conn, sender, path, iface, name):
    return {"RegisteredStatusNotifierItems": GLib.Variant("as", list(items)),
            "IsStatusNotifierHostRegistered": GLib.Variant("b", True),
            "ProtocolVersion": GLib.Variant("i", 0)}[name]


def owner_changed(conn, sender, path, iface, signal, args):
    name, old, new = args
    if not new:
        for item in [i for i, owner in items.items() if owner == name]: del items[item]


bus.register_object(PATH, Gio.DBusNodeInfo.new_for_xml(XML).interfaces[0], call, prop, None)
bus.signal_subscribe("org.freedesktop.DBus", "org.freedesktop.DBus", "NameOwnerChanged", "/org/freedesktop/DBus",
                     None, Gio.DBusSignalFlags.NONE, owner_changed)
loop = GLib.MainLoop()
# Another watcher already owning the name ends this one.
Gio.bus_own_name_on_connection(bus, IFACE, Gio.BusNameOwnerFlags.NONE, None, lambda *a: loop.quit())
loop.run()
