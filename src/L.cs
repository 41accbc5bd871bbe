/*
 * Looks up hint and message texts by key in a fixed English and Ukrainian table and fills in their
 * arguments. Format picks the language: English when the caller asks for it, otherwise Ukrainian
 * only when Ukrainian() says so. It then takes the key's template and fills it with invariant
 * formatting. A string argument built by Ref carries a key rather than a finished text, and Format
 * replaces it with that key's text in the same language as the template. RoleKey and Role map a
 * LinkRole to its key. An unknown key, or a template that will not format, comes back as plain
 * text instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace CyvaRen;

// Hint and message texts in English and Ukrainian, looked up by key.
internal static class L
{
    // Starts a string argument that names a key; the formatter shows that key's text instead.
    private const char RefMark = '\u0001';

    /// <summary>
    /// In every entry both texts use the same {n} placeholders. Keys are matched exactly and
    /// case-sensitively, because the dictionary uses the default string comparer.
    /// </summary>
    private static readonly Dictionary<string, (string En, string Uk)> Texts = new()
    {
        ["role.input"] = ("input", "вхід"),
        ["role.fuel"] = ("fuel", "паливо"),
        ["role.output"] = ("output", "вихід"),

        ["btn.left"] = ("LMB", "ЛКМ"),
        ["btn.right"] = ("RMB", "ПКМ"),
        ["btn.wheel"] = ("MMB", "СКМ"),

        ["kind.smelter"] = ("smelter", "плавильня"),
        ["kind.fireplace"] = ("fireplace", "вогнище"),
        ["kind.cooking"] = ("cooking station", "станція готування"),
        ["kind.fermenter"] = ("fermenter", "ферментатор"),
        ["kind.beehive"] = ("beehive", "вулик"),
        ["kind.sap"] = ("sap collector", "збирач соку"),
        ["kind.shield"] = ("shield generator", "генератор щита"),
        ["kind.turret"] = ("turret", "турель"),
        ["kind.wisp"] = ("wisp spawner", "джерело вогників"),

        ["hint.link.input"] = ("link input chest", "прив'язати вхідну скриню"),
        ["hint.link.fuel"] = ("link fuel chest", "прив'язати скриню з паливом"),
        ["hint.link.output"] = ("link output chest", "прив'язати вихідну скриню"),
        ["hint.unlink"] = ("unlink a chest", "відв'язати скриню"),
        ["hint.unlink_all"] = ("unlink all chests", "відв'язати всі скрині"),
        ["hint.show_all"] = ("show all links", "показати всі зв'язки"),
        ["hint.hide_all"] = ("hide all links", "сховати всі зв'язки"),
        ["hint.chests"] = ("Chests: {0}", "Скрині: {0}"),
        ["hint.alt_show"] = ("(hold Alt to show)", "(утримуйте Alt, щоб побачити)"),
        ["hint.selected_link"] = ("Selected: link a chest as {0}", "Обрано: прив'язати скриню як {0}"),
        ["hint.selected_unlink"] = ("Selected: unlink a chest as {0}", "Обрано: відв'язати скриню ({0})"),
        ["hint.chest_stations"] = ("Linked to stations: {0}", "Прив'язано до станцій: {0}"),
        ["hint.chest_unlink_all"] = ("unlink from all stations", "відв'язати від усіх станцій"),
        ["hint.chest_link_as"] = ("link as {0}", "прив'язати як {0}"),
        ["hint.chest_unlink_as"] = ("unlink as {0}", "відв'язати ({0})"),

        ["msg.linking"] = ("Linking {0}: now Alt+{1} on a chest", "Прив'язка ({0}): тепер Alt+{1} на скрині"),
        ["msg.unlinking"] = ("Unlinking {0}: now Shift+Alt+{1} on a chest", "Відв'язування ({0}): тепер Shift+Alt+{1} на скрині"),
        ["msg.wrong_button"] = ("Wrong button: for {0} press {1} on the chest", "Не та кнопка: для «{0}» натисніть {1} на скрині"),
        ["msg.pick_station"] = ("Pick a station first: Alt+{0} or Alt+{1} on it", "Спершу оберіть станцію: Alt+{0} або Alt+{1} на ній"),
        ["msg.no_input"] = ("This station takes no input or fuel", "Ця станція не приймає ні сировини, ні палива"),
        ["msg.no_output"] = ("This station has no output", "Ця станція нічого не видає"),
        ["msg.show_all_on"] = ("All links shown ({0} to hide)", "Усі зв'язки показано ({0} — сховати)"),
        ["msg.show_all_off"] = ("All links hidden", "Усі зв'язки сховано"),
        ["msg.wheel_station"] = ("Shift+Alt+{0} unlinks all chests from this station", "Shift+Alt+{0} відв'язує всі скрині від цієї станції"),
        ["msg.wheel_chest"] = ("Shift+Alt+{0} unlinks this chest from all stations", "Shift+Alt+{0} відв'язує цю скриню від усіх станцій"),

        ["srv.loading"] = ("Links are still loading, try again in a moment", "Зв'язки ще завантажуються, спробуйте за мить"),
        ["srv.unsupported"] = ("This station is not supported", "Ця станція не підтримується"),
        ["srv.not_chest"] = ("That is not a chest", "Це не скриня"),
        ["srv.no_role"] = ("The {0} has no {1}", "Станція «{0}» не має ролі «{1}»"),
        ["srv.too_far"] = ("Too far: {0} m (max {1} m)", "Задалеко: {0} м (найбільше {1} м)"),
        ["srv.linked"] = ("Chest linked as {0} ({1} m)", "Скриню прив'язано як {0} ({1} м)"),
        ["srv.linked_cooking"] = ("Chest linked as {0} ({1} m); now link an output chest (Alt+RMB) so cooked food is taken off", "Скриню прив'язано як {0} ({1} м); тепер прив'яжіть вихідну скриню (Alt+ПКМ), щоб готова їжа знімалася"),
        ["srv.already_linked"] = ("This chest is already linked as {0}", "Ця скриня вже прив'язана як {0}"),
        ["srv.unlinked"] = ("Chest unlinked ({0})", "Скриню відв'язано ({0})"),
        ["srv.was_not_linked"] = ("This chest was not linked as {0}", "Ця скриня не була прив'язана як {0}"),
        ["srv.unlinked_all"] = ("Unlinked chests: {0}", "Відв'язано скринь: {0}"),
        ["srv.no_links"] = ("This station has no linked chests", "До цієї станції не прив'язано жодної скрині"),
        ["srv.chest_unlinked_all"] = ("Chest unlinked from stations: {0}", "Скриню відв'язано від станцій: {0}"),
        ["srv.chest_not_linked"] = ("This chest is not linked to any station", "Ця скриня не прив'язана до жодної станції"),
        ["srv.version"] = ("Your CyvaRen version (protocol {0}) does not match the server's (protocol {1}); install the server's version", "Ваша версія CyvaRen (протокол {0}) не збігається з серверною (протокол {1}); встановіть ту саму версію, що й на сервері"),
    };

    // In the client's language.
    internal static string T(string key, params object[] args) => Format(false, key, args);

    /// <summary>
    /// Text of <paramref name="key"/> in English, or in the client's language when
    /// <paramref name="english"/> is false, with arguments filled in; marked arguments become key texts.
    /// </summary>
    internal static string Format(bool english, string key, params object[] args)
    {
        // A true argument always wins. False gives Ukrainian only when Ukrainian() holds, so every
        // other language setting falls back to English.
        english = english || !Ukrainian();
        var text = Text(english, key);
        // A null array, as from passing null as the only argument, is treated as no arguments.
        args ??= Array.Empty<object>();
        // Missing arguments show as their placeholder.
        var filled = new object[Math.Max(args.Length, 4)];
        // There are at least four slots, so a template with placeholders up to {3} still formats
        // when given fewer arguments. For example, T("srv.too_far", 12) fills [12, "{1}", "{2}",
        // "{3}"] and gives "Too far: 12 m (max {1} m)". An argument made by Ref("role.fuel")
        // becomes "fuel" or "паливо" to match the template's language. An empty string is not a
        // reference and stays empty.
        for (var i = 0; i < filled.Length; i++)
            filled[i] = i >= args.Length ? "{" + i + "}"
                : args[i] is string s && s.Length > 0 && s[0] == RefMark ? Text(english, s.Substring(1))
                : args[i];
        // Invariant culture keeps a number such as 2.5 written with a dot in both languages. A
        // template with malformed braces, or one that names an index past the filled slots, throws
        // FormatException, and then the template comes back unfilled.
        try { return string.Format(CultureInfo.InvariantCulture, text, filled); }
        catch (FormatException) { return text; }
    }

    // Marks a key as an argument, so the side that formats the message shows its text.
    internal static string Ref(string key) => RefMark + key;

    /// <summary>
    /// Fuel and Output have their own keys; every other value, Input or one that is not defined,
    /// gets the input key.
    /// </summary>
    internal static string RoleKey(LinkRole role) => role switch
    {
        LinkRole.Fuel => "role.fuel",
        LinkRole.Output => "role.output",
        _ => "role.input",
    };

    /// <summary>
    /// Goes through T, so the role name follows the client's language setting and is never forced
    /// to English.
    /// </summary>
    internal static string Role(LinkRole role) => T(RoleKey(role));

    // An unknown key shows as itself.
    private static string Text(bool english, string key) =>
        Texts.TryGetValue(key ?? "", out var t) ? (english ? t.En : t.Uk) : key ?? "";

    // Auto (or no setting yet) follows the game's language.
    private static bool Ukrainian()
    {
        // A missing setting or a null value counts as Auto.
        var lang = Plugin.Language?.Value ?? "Auto";
        // With no Localization instance, lang becomes null, which fails the check below and so
        // gives English.
        if (lang == "Auto") lang = Localization.instance?.GetSelectedLanguage();
        // This is an exact, case-sensitive match; any other language name gives English.
        return lang == "Ukrainian";
    }
}
