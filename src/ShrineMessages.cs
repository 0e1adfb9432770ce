/*
 * Registers a fixed set of shrine messages in seven languages under "$ravenstone_" tokens and maps
 * each English text back to its token, so Translate can turn an English message into the player's
 * language. Register must run before Translate can find any English text. Until then, or when
 * there is no Localization instance, Translate falls back to generic localization or returns the
 * message unchanged. The offering message is the one message that carries data: Translate parses
 * the quantity and item prefab name out of its English form and fills them into the localized
 * template.
 */
using System;
using System.Collections.Generic;

namespace RavenstoneShrine;

internal static class ShrineMessages
{
    /// <summary>
    /// Maps the English text of each message to its token. Ordinal comparison means only an exact,
    /// case-sensitive match of the whole English string is found here.
    /// </summary>
    private static readonly Dictionary<string, string> Keys = new(StringComparer.Ordinal);
    /// <summary>
    /// Translate uses this prefix to recognize offering messages, whose English text varies with
    /// quantity and item and so cannot be a dictionary key.
    /// </summary>
    internal const string OfferingPrefix = "Offering required: ";
    /// <summary>
    /// Same token that Register builds from the key "call_grave".
    /// </summary>
    internal const string CallGraveKey = "$ravenstone_call_grave";

    internal static void Register()
    {
        // Runs registration once only. A second pass would throw, because Dictionary.Add rejects
        // English texts that are already keys.
        if (Keys.Count != 0) return;
        Register("approach", "Aproxime-se de um santuário ativo.", "Move closer to an active shrine.",
            "Geh näher an einen aktiven Schrein heran.", "Avvicinati a un santuario attivo.",
            "Подойдите ближе к действующему святилищу.",
            "Acércate a un santuario activo.", "Approchez-vous d'un sanctuaire actif.");
        Register("no_graves", "Você não tem mais lápides para invocar.", "You have no remaining gravestones to call.",
            "Du hast keine weiteren Grabsteine, die du herbeirufen kannst.",
            "Non hai altre lapidi da richiamare.", "У вас больше нет надгробий, которые можно призвать.",
            "No te quedan lápidas que invocar.", "Vous n'avez plus de pierres tombales à faire venir.");
        Register("occupied", "Esvazie primeiro a lápide que está no santuário.",
            "Clear the gravestone at the shrine first.", "Leere zuerst den Grabstein am Schrein.",
            "Svuota prima la lapide che si trova al santuario.",
            "Сначала заберите все предметы из надгробия у святилища.",
            "Vacía primero la lápida que está en el santuario.",
            "Videz d'abord la pierre tombale qui se trouve au sanctuaire.");
        Register("busy", "Sua lápide mais recente está em uso ou em uma área ativa. Tente de novo quando a área for descarregada.",
            "Your latest gravestone is in an active area or in use. Try again when the area unloads.",
            "Dein jüngster Grabstein wird benutzt oder befindet sich in einem aktiven Gebiet. Versuche es erneut, sobald das Gebiet nicht mehr geladen ist.",
            "La tua ultima lapide è in uso o si trova in una zona attiva. Riprova quando la zona non sarà più caricata.",
            "Ваше последнее надгробие используется или находится в активной области. Попробуйте снова, когда игра выгрузит эту область.",
            "Tu lápida más reciente está en uso o en una zona activa. Inténtalo de nuevo cuando se descargue la zona.",
            "Votre pierre tombale la plus récente est en cours d'utilisation ou se trouve dans une zone active. Réessayez lorsque la zone ne sera plus chargée.");
        Register("item_unavailable", "O item da oferenda do santuário não está disponível.",
            "The shrine's payment item is unavailable.", "Der Gegenstand für die Opfergabe ist nicht verfügbar.",
            "L'oggetto richiesto per l'offerta del santuario non è disponibile.",
            "Предмет для подношения святилищу недоступен.",
            "El objeto de la ofrenda del santuario no está disponible.",
            "L'objet requis pour l'offrande du sanctuaire est indisponible.");
        Register("busy_summoning", "O santuário já está invocando uma lápide.", "The shrine is already calling a gravestone.",
            "Der Schrein ruft bereits einen Grabstein herbei.", "Il santuario sta già richiamando una lapide.",
            "Святилище уже призывает надгробие.",
            "El santuario ya está invocando una lápida.", "Le sanctuaire invoque déjà une pierre tombale.");
        Register("request_expired", "O pedido de invocação expirou.", "The shrine request expired.",
            "Die Anfrage am Schrein ist abgelaufen.", "La richiesta al santuario è scaduta.",
            "Время запроса к святилищу истекло.",
            "La solicitud al santuario ha caducado.", "La demande au sanctuaire a expiré.");
        // Translate fills $1 with the quantity and $2 with the item's display name, in that order.
        Register("offering", "Oferenda necessária: $1 × $2.", "Offering required: $1 × $2.",
            "Benötigte Opfergabe: $1 × $2.", "Offerta richiesta: $1 × $2.",
            "Требуемое подношение: $1 × $2.", "Ofrenda necesaria: $1 × $2.",
            "Offrande requise : $1 × $2.");
        Register("cancelled", "Invocação cancelada.", "Recovery cancelled.", "Herbeirufen abgebrochen.",
            "Richiamo annullato.", "Призыв отменён.",
            "Invocación cancelada.", "Invocation annulée.");
        Register("changed", "Sua lápide mais recente mudou. Tente de novo.", "Your latest gravestone changed. Try again.",
            "Dein jüngster Grabstein hat sich geändert. Versuche es erneut.",
            "La tua ultima lapide è cambiata. Riprova.", "Ваше последнее надгробие изменилось. Попробуйте ещё раз.",
            "Tu lápida más reciente ha cambiado. Inténtalo de nuevo.", "Votre pierre tombale la plus récente a changé. Réessayez.");
        Register("called", "Sua lápide foi invocada.", "Your gravestone has been called.",
            "Dein Grabstein wurde herbeigerufen.", "La tua lapide è stata richiamata.",
            "Ваше надгробие призвано.",
            "Tu lápida ha sido invocada.", "Votre pierre tombale a été invoquée.");
        Register("admin", "Só administradores do servidor podem desmontar o santuário.",
            "Only server administrators can dismantle the shrine.",
            "Nur Serveradministratoren dürfen den Schrein abbauen.",
            "Solo gli amministratori del server possono smantellare il santuario.",
            "Только администраторы сервера могут разобрать святилище.",
            "Solo los administradores del servidor pueden desmontar el santuario.",
            "Seuls les administrateurs du serveur peuvent démonter le sanctuaire.");
        Register("dismantle_occupied", "Esvazie a lápide ou espere que ela volte à origem antes de desmontar o santuário.",
            "Empty the gravestone or wait for it to return before dismantling the shrine.",
            "Leere den Grabstein oder warte, bis er zurückkehrt, bevor du den Schrein abbaust.",
            "Svuota la lapide o attendi che torni al suo posto prima di smantellare il santuario.",
            "Прежде чем разобрать святилище, заберите все предметы из надгробия или дождитесь его возвращения.",
            "Vacía la lápida o espera a que regrese antes de desmontar el santuario.",
            "Videz la pierre tombale ou attendez son retour avant de démonter le sanctuaire.");
        Register("returning", "O prazo da oferenda venceu. Sua lápide está voltando à origem.",
            "The offering expired. Your gravestone is returning.",
            "Die Frist für die Opfergabe ist abgelaufen. Dein Grabstein kehrt zurück.",
            "Il tempo dell'offerta è scaduto. La tua lapide sta tornando al suo posto.",
            "Срок подношения истёк. Ваше надгробие возвращается.",
            "El plazo de la ofrenda ha vencido. Tu lápida está regresando.",
            "Le délai de l'offrande a expiré. Votre pierre tombale retourne à son emplacement d'origine.");
        // Label for the use prompt. The hover text in ShrineInteraction writes this token out
        // literally.
        Register("call_grave", "Invocar sua lápide", "Call your gravestone", "Deinen Grabstein herbeirufen",
            "Richiama la tua lapide", "Призвать надгробие", "Invocar tu lápida", "Faire venir votre pierre tombale");
    }

    /// <summary>
    /// Parameter order is pt, en, de, it, ru, es, fr, matching the chained language calls below.
    /// Only the English text becomes a lookup key, so two entries with identical English text would
    /// make Add throw.
    /// </summary>
    private static void Register(string key, string pt, string en, string de, string it, string ru, string es,
        string fr)
    {
        // For example, key "busy" gives the token "$ravenstone_busy".
        var token = $"$ravenstone_{key}";
        Keys.Add(en, token);
        new PieceManager.LocalizeKey(token)
            .Portuguese_Brazilian(pt).English(en).German(de).Italian(it).Russian(ru).Spanish(es).French(fr);
    }

    /// <summary>
    /// Checks in order: no localization, an exact English match, the parsed offering form, then
    /// generic localization of the raw text.
    /// </summary>
    internal static string Translate(string message)
    {
        var localization = Localization.instance;
        // With no localization instance, the message is returned exactly as given.
        if (localization is null) return message;
        // Known English text is swapped for its token, and that token is localized into the
        // current language.
        if (Keys.TryGetValue(message, out var key)) return localization.Localize(key);
        // Worked example: "Offering required: 3 x Wood." has a 19-character prefix and a length of
        // 28. The separator is found at 20, the quantity is "3" and the item name is Substring(23,
        // 28 - 20 - 4) = "Wood".
        if (message.StartsWith(OfferingPrefix, StringComparison.Ordinal) && message.EndsWith(".", StringComparison.Ordinal))
        {
            // The search starts after the prefix, and the first " x " found splits quantity from
            // item name.
            var separator = message.IndexOf(" x ", OfferingPrefix.Length, StringComparison.Ordinal);
            // Requires a non-empty quantity before the separator and a non-empty item name before
            // the final period. Otherwise the message falls through to generic localization.
            if (separator > OfferingPrefix.Length && separator + 3 < message.Length - 1)
            {
                var quantity = message.Substring(OfferingPrefix.Length, separator - OfferingPrefix.Length);
                // The length subtracts the separator, its three characters and the trailing
                // period.
                var itemName = message.Substring(separator + 3, message.Length - separator - 4);
                // The parsed name is treated as a prefab name. A missing ObjectDB, an unknown
                // prefab or a prefab without ItemDrop leaves the raw name in the message.
                var itemPrefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(itemName) : null;
                var itemDrop = itemPrefab ? itemPrefab.GetComponent<ItemDrop>() : null;
                var itemDisplayName = itemDrop ? localization.Localize(itemDrop.m_itemData.m_shared.m_name) : itemName;
                return localization.Localize("$ravenstone_offering", quantity, itemDisplayName);
            }
        }
        // Anything else, including offering text that failed to parse, goes to generic Localize,
        // which resolves any $ tokens it contains.
        return localization.Localize(message);
    }
}
