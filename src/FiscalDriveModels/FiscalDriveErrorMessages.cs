/*
 * Turns error identifiers reported by the fiscal module into text the user can read, in Russian or
 * Uzbek. The identifiers are ERROR_ and SW_ codes plus short lower-case English phrases. Translate
 * is the only entry point: it picks the language, trims the incoming message and looks it up in
 * the static Translations table. In that table each message maps to a small dictionary keyed by
 * language code. If the requested language is missing it falls back to the default language, and
 * if the message itself is unknown it returns the original text. Any error string can therefore be
 * passed through it, and untranslated text comes back unchanged.
 */
using System;
using System.Collections.Generic;

namespace NorbeRex.FiscalDriveModels
{
    /// <summary>
    /// Переводы сообщений ошибок фискального модуля и статусов SW.
    /// Возвращает сообщение на выбранном языке. Дефолтный язык — ru.
    /// </summary>
    public static class FiscalDriveErrorMessages
    {
        /// <summary>Язык по умолчанию.</summary>
        public const string DefaultLang = "ru";

        /// <summary>
        /// Переведённое сообщение ошибки фискального модуля.
        /// message - исходное сообщение (русский/английский текст из кода)
        /// lang - "ru" | "uz"; если null — берётся из AppSettings.Default.Lang или DefaultLang
        /// </summary>
        public static string Translate(string message, string lang = null)
        {
            // Null and empty input are returned as they are, before the settings are read, so
            // Translate(null) yields null and Translate("") yields "". Whitespace-only text passes
            // this check. Trimming turns it into an empty key that matches no entry, so the
            // original whitespace string is returned at the end.
            if (string.IsNullOrEmpty(message)) return message;
            // Only null triggers the settings lookup. An explicit empty string or an unlisted code
            // such as "en" is kept as it is. It then misses in the inner dictionary and falls back
            // to the default language.
            if (lang == null)
            {
                // The configured value is used as given, without checking it against the codes the
                // table holds. A null or empty setting is replaced by DefaultLang. Example: a
                // stored Lang of "uz" gives Uzbek text, while a stored "UZ" misses the
                // case-sensitive inner keys and therefore produces Russian through the fallback
                // below.
                lang = string.IsNullOrEmpty(global::NorbeRex.Properties.AppSettings.Default.Lang) ? DefaultLang : global::NorbeRex.Properties.AppSettings.Default.Lang;
            }

            // byLang holds the language-to-text map for a single message. It is only meaningful
            // when the outer lookup succeeds.
            Dictionary<string, string> byLang;
            // The key is trimmed so that leading or trailing spaces or a trailing newline in the
            // incoming text still hit an entry. The comparison itself stays ordinal and
            // case-sensitive. For example, " try later " matches the "try later" entry, but "Try
            // later" or "TRY LATER" do not and are returned untranslated.
            if (Translations.TryGetValue(message.Trim(), out byLang))
            {
                // val is filled by the exact-language lookup and reused by the fallback lookup on
                // the next line.
                string val;
                // Exact language hit. For example, Translate("cannot select applet", "uz") returns
                // "Appletni tanlab bo'lmayapti" without touching the Russian entry.
                if (byLang.TryGetValue(lang, out val)) return val;
                // Falls back to the default language when the requested code has no entry for this
                // message. The lang != DefaultLang guard only skips repeating the same lookup when
                // the request was already for "ru". Example: lang "en" misses, is not "ru", and
                // the Russian text for the message is returned. An entry lacking both the
                // requested language and "ru" drops through to the final return.
                if (lang != DefaultLang && byLang.TryGetValue(DefaultLang, out val)) return val;
            }
            // Reached when the trimmed key is not in the table, or when the entry has neither the
            // requested nor the default language. The untrimmed original message is returned, so
            // callers get back exactly the text they passed in, including any surrounding
            // whitespace.
            return message;
        }

        /// <summary>
        /// Outer keys are message identifiers in the trimmed form that Translate looks up, and
        /// inner keys are language codes. Both are compared with the default ordinal,
        /// case-sensitive string comparer, so keys must be written here exactly as the incoming
        /// messages spell them. The entries use index initializers, which call the indexer setter.
        /// A repeated key therefore silently replaces the earlier entry instead of throwing when
        /// the type initializes. Several values contain a newline separating a short title from a
        /// longer instruction for the operator, and Translate returns them intact. The table is
        /// only read after construction. A new message needs a single entry here with at least a
        /// "ru" value, or the default-language fallback cannot find anything for it.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> Translations = new Dictionary<string, Dictionary<string, string>>
        {
            // ERROR_* коды фискального модуля
            ["ERROR_RECEIPT_MEMORY_FULL"] = new Dictionary<string, string> { ["ru"] = "ОШИБКА ЧЕКА ПАМЯТЬ ЗАПОЛНЕНА (Ошибка 001)", ["uz"] = "XATOS XOTIRA TO‘LIQNI TEKSHIRING (Хato 001)" },
            ["ERROR_NOT_ENOUGH_CASH_FOR_REFUND"] = new Dictionary<string, string> { ["ru"] = "Недостаточно средств для возврата\n Не достаточно средств (наличных) для возврата. Пожалуйста, проверьте сумму наличных во всех позицииях чека. Для проблемной позиции уменьшите сумму.", ["uz"] = "Qaytarish uchun yetarli mablag' yo'q\n Qaytarish uchun mablag‘ (naqd) yetarli emas. Iltimos, barcha chek pozitsiyalarida naqd pul miqdorini tekshirib ko‘ring. Muammoli pozitsiya uchun summani kamaytiring." },
            ["ERROR_NOT_ENOUGH_VAT_FOR_REFUND"] = new Dictionary<string, string> { ["ru"] = "Недостаточно НДС для возврата\n В фискальной памяти не достаточно суммы НДС от продаж для выполнения операции возврата. Пожалуйста, проверьте все позиции чека и ставки НДС. Для проблемной позиции уменьшите сумму или исправьте ставку.", ["uz"] = "Qaytarish uchun yetarli МНС yo'q\n Fiskal xotirada qaytarish amalini bajarish uchun sotuvdan QQS summasi yetarli emas. Iltimos, barcha chek pozitsiyalari va QQS stavkalarini tekshirib ko‘ring. Muammoli pozitsiya uchun summani kamaytiring yoki stavkani tuzating." },
            ["ERROR_NOT_ENOUGH_CARD_FOR_REFUND"] = new Dictionary<string, string> { ["ru"] = "Недостаточно средств на карте для возврата\n Не достаточно средств (на карте) для возврата. Пожалуйста, проверьте сумму на карте во всех позицииях чека. Для проблемной позиции уменьшите сумму.", ["uz"] = "Qaytarish uchun kartada yetarli mablag' yo'q\n Qaytarish uchun yetarli mablag‘ (kartada) yo‘q. Iltimos, chekning barcha pozitsiyalarida kartadagi summani tekshirib ko‘ring. Muammoli pozitsiya uchun summani kamaytiring." },
            ["ERROR_RECEIPT_CASH_OVERFLOW"] = new Dictionary<string, string> { ["ru"] = "Переполнение наличности в чеке\n Сумма наличной оплаты в чеке превысила допустимый предел. Пожалуйста, уменьшите данную сумму.", ["uz"] = "Chek qilishda mablag' qo'piqlanishi\n Chekdagi naqd to‘lov miqdori ruxsat etilgan chegaradan oshib ketdi. Iltimos, ushbu summani kamaytiring." },
            ["ERROR_RECEIPT_CARD_OVERFLOW"] = new Dictionary<string, string> { ["ru"] = "Переполнение средств на карте в чеке (Ошиибка 006)\n Сумма платежа по карте в чеке превысила допустимый предел. Пожалуйста, уменьшите данную сумму.", ["uz"] = "Chek qilishda kartadagi mablag' qo'piqlanishi\n Chekdagi karta to‘lovi miqdori ruxsat etilgan chegaradan oshib ketdi. Iltimos, ushbu summani kamaytiring." },
            ["ERROR_SALE_REFUND_COUNT_OVERFLOW"] = new Dictionary<string, string> { ["ru"] = "Превышено количество возвратов при продаже\n Достигнут лимит операций (продаж и возвратов) за смену. Пожалуйста, закройте смену (Z-отчёт) и продолжите работу в новой смене.", ["uz"] = "Sotib olishda qaytarishlar soni limitini tashkil etdi\n Bir smenadagi tranzaksiyalar (sotuv va qaytarishlar) limitiga yetildi. Iltimos, smenani yoping (Z-hisobot) va yangi smenada ishlashni davom ettiring." },
            ["ERROR_RECEIPT_VAT_OVERFLOW"] = new Dictionary<string, string> { ["ru"] = "Превышение НДС в чеке\n Произошло превышение допустимого значение НДС в чеке. Пожалуйста, проверьте все позиции чека и ставки НДС. Для проблемной позиции уменьшите сумму или исправьте ставку.", ["uz"] = "Chek qilishda МНС miqdori qo'piqlanishi\n Chekda QQSning ruxsat etilgan qiymatidan oshib ketishi sodir bo'ldi. Iltimos, barcha chek pozitsiyalari va QQS stavkalarini tekshirib ko‘ring. Muammoli pozitsiya uchun summani kamaytiring yoki stavkani tuzating." },
            ["ERROR_RECEIPT_SEQ_OVERFLOW"] = new Dictionary<string, string> { ["ru"] = "Переполнение последовательности чека\n Номер чека вышел за допустимый диапазон. Пожалуйста, обратитесь в техническую поддержку.", ["uz"] = "Chek qilish tartibi qo'piqlanishi\n Chek raqami ruxsat etilgan diapazondan chiqdi. Iltimos, texnik yordamga murojaat qiling." },
            ["ERROR_NOT_INITIALIZED"] = new Dictionary<string, string> { ["ru"] = "Не инициализирован\n Фискальный модуль не инициализирован. Пожалуйста, обратитесь в техническую поддержку.", ["uz"] = "Ishga tushirilmagan\n Fiskal modul ishga tushirilmagan. Iltimos, texnik yordamga murojaat qiling." },
            ["ERROR_ZREPORT_SPACE_IS_FULL"] = new Dictionary<string, string> { ["ru"] = "Память -отчета заполнено", ["uz"] = "Z-hisobot maydoni to‘ldirilgan" },
            ["ERROR_LOCKED_FOREVER"] = new Dictionary<string, string> { ["ru"] = "Заблокирован, разблокировка невозможна\n Фискальный модуль заблокирован навсегда, разблокировка невозможна. Пожалуйста, обратитесь в техническую поддержку.", ["uz"] = "Bloklangan, qulfini ochib bo'lmadi\n Фискальный модуль заблокирован навсегда, разблокировка невозможна. Пожалуйста, обратитесь в техническую поддержку." },
            ["ERROR_RECEIPT_TIME_PAST"] = new Dictionary<string, string> { ["ru"] = "Время чека истекло(Ошиька 013)\n Обнаружено изменение системного времени компьютера. Текущее время меньше времени предыдущего чека. Последовательность чеков нарушена. Пожалуйста, синхронизируйте системное время компьютера.", ["uz"] = "Chek vaqti o'tgan\n Kompyuterning tizim vaqti o‘zgarishi aniqlandi. Joriy vaqt oldingi chek vaqtidan kichik. Cheklar ketma-ketligi buzilgan. Iltimos, kompyuterning tizim vaqtini sinxronlashtiring." },
            ["ERROR_OPEN_ZREPORT_TIME_PAST"] = new Dictionary<string, string> { ["ru"] = "Время открытия z-отчета прошло\n Обнаружено изменение системного времени компьютера: текущее время меньше времени предыдущего Z-отчёта. Последовательность отчётов нарушена. Пожалуйста, синхронизируйте системное время компьютера.", ["uz"] = "Z-hisobotni ochish vaqti o'tgan\n Kompyuter tizim vaqtining o‘zgarishi aniqlandi: joriy vaqt avvalgi Z-hisobot vaqtidan kichik. Hisobotlar ketma-ketligi buzilgan. Iltimos, kompyuterning tizim vaqtini sinxronlashtiring." },
            ["ERROR_CLOSE_ZREPORT_TIME_PAST"] = new Dictionary<string, string> { ["ru"] = "Время закрытия z-отчета прошло\n Обнаружено изменение системного времени компьютера: текущее время меньше времени открытия Z-отчёта. Последовательность отчётов нарушена. Пожалуйста, синхронизируйте системное время компьютера.", ["uz"] = "Z-hisobotni yopish vaqti o'tgan\n Kompyuter tizim vaqtining o‘zgarishi aniqlandi: joriy vaqt Z-hisobot ochilish vaqtidan kichik. Hisobotlar ketma-ketligi buzilgan. Iltimos, kompyuterning tizim vaqtini sinxronlashtiring." },
            ["ERROR_ZREPORT_OPEN_TIME_FORMAT_INVALID"] = new Dictionary<string, string> { ["ru"] = "Неверный формат времени открытия z-отчета\n При открытии Z-отчета неверный формат времени. Пожалуйста, обратитесь в техническую поддержку.", ["uz"] = "Noto'g'ri Z hisobot ochish vaqti formati\n Z-hisobotni ochishda xato vaqt formati. Iltimos, texnik yordamga murojaat qiling." },
            ["ERROR_FIRST_RECEIPT_TRANSACTION_TIME_FORMAT_INVALID"] = new Dictionary<string, string> { ["ru"] = "Неверный формат времени первой транзакции в чеке\n В первом чеке неверный формат времени транзакции. Пожалуйста, обратитесь в техническую поддержку.", ["uz"] = "Birinchi chekni amalga oshirish vaqti formati noto'g'ri\n Birinchi chekda tranzaksiya vaqti formati xato. Iltimos, texnik yordamga murojaat qiling." },
            ["ERROR_LAST_TRANSACTION_TIME_FORMAT_INVALID"] = new Dictionary<string, string> { ["ru"] = "Неверный формат времени последней транзакции\n В последней транзакции неверный формат времени. Пожалуйста, обратитесь в техническую поддержку.", ["uz"] = "So'nggi tranzaksiya vaqti formati noto'g'ri\n Oxirgi tranzaksiyada xato vaqt formati. Iltimos, texnik yordamga murojaat qiling." },
            ["ERROR_ZREPORT_PARTITION_INVALID"] = new Dictionary<string, string> { ["ru"] = "Недопустимый раздел z-отчета\n Недопустимый раздел Z-отчета. Пожалуйста, обратитесь в техническую поддержку.", ["uz"] = "Z-hisobot bo'limi noto'g'ri\n Noto'g'ri Z-hisobot bo'limi. Iltimos, texnik yordamga murojaat qiling." },
            ["ERROR_RECEIPT_TRANSACTION_TIME_FORMAT_INVALID"] = new Dictionary<string, string> { ["ru"] = "Неверный формат времени транзакции в чеке\n Пожалуйста, обратитесь в техническую поддержку.", ["uz"] = "Chek vaqti amalga oshirish formati noto'g'ri\n Iltimos, texnik yordamga murojaat qiling." },
            ["ERROR_RECEIPT_PARTITION_INVALID"] = new Dictionary<string, string> { ["ru"] = "Недопустимый раздел чека", ["uz"] = "Chek bo'limi noto'g'ri" },
            ["ERROR_ZREPORT_IS_ALREADY_OPEN"] = new Dictionary<string, string> { ["ru"] = "Смена уже открыта\n Смена уже открыта. Пожалуйста, проведите хотя бы одну продажу и закройте смену.", ["uz"] = "Z-hisobi allaqachon ochiq\n Z-hisoboti allaqachon ochiq. Iltimos, hech bo‘lmaganda bitta sotuvni amalga oshiring va hisobotni yoping." },
            ["ERROR_RECEIPT_FORMAT_INVALID"] = new Dictionary<string, string> { ["ru"] = "Неверный формат чека", ["uz"] = "Chek formati noto'g'ri" },
            ["ERROR_OPEN_CLOSE_ZREPORT_WRONG_LENGTH"] = new Dictionary<string, string> { ["ru"] = "Неверная длина при открытии или закрытии Z-отчета", ["uz"] = "Z-hisobning ochilish yoki yopilishida noto'g'ri uzunlik" },
            ["ERROR_CURRENT_TIME_FORMAT_INVALID"] = new Dictionary<string, string> { ["ru"] = "Неверный формат текущего времени", ["uz"] = "Joriy vaqtning formati noto'g'ri" },
            ["ERROR_LOCK_CHALLENGE_INVALID"] = new Dictionary<string, string> { ["ru"] = "Неверный вызов блокировки\n Неверный вызов блокировки в фискальном модуле. Пожалуйста, обратитесь в техническую поддержку.", ["uz"] = "Bloklovchi chaqirish noto'g'ri\n Fiskal moduldagi bloklovchi chaqiruv noto'g'ri. Iltimos, texnik yordamga murojaat qiling." },
            ["ERROR_DATA_SIZE_NOT_SUPPORTED"] = new Dictionary<string, string> { ["ru"] = "Неподдерживаемый размер данных\n Неподдерживаемый размер данных в фискальном модуле. Пожалуйста, обратитесь в техническую поддержку.", ["uz"] = "Ma'lumot hajmi qo'llab-quvvatlanmaydi\n Fiskal moduldagi ma’lumotlar hajmi noto'g'ri. Iltimos, texnik yordamga murojaat qiling." },
            ["ERROR_ACKNOWLEGE_WRONG_LENGTH"] = new Dictionary<string, string> { ["ru"] = "Неправильная длина подтверждения\n Неправильная длина подтверждения в фискальном модуле. Пожалуйста, обратитесь в техническую поддержку.", ["uz"] = "Tasdiqning noto'g'ri uzunligi\n Fiskal moduldagi tasdiqlash uzunligi noto'g'ri. Iltimos, texnik yordamga murojaat qiling." },
            ["ERROR_ZREPORT_INDEX_OUT_OF_BOUNDS"] = new Dictionary<string, string> { ["ru"] = "Индекс Z-отчета вне допустимого диапазона", ["uz"] = "Z hisobot indeksi mavjud cheklovi tashkil etadi" },
            ["ERROR_ACKNOWLEGE_TERMINAL_ID_MISMATCH"] = new Dictionary<string, string> { ["ru"] = "Несоответствие идентификатора терминала в подтверждении", ["uz"] = "Terminal identifikatorining tasdiqda mos kelmaganligi" },
            ["ERROR_ACKNOWLEGE_SIGNATURE_INVALID"] = new Dictionary<string, string> { ["ru"] = "Неверная подпись в подтверждении", ["uz"] = "Tasdiqda imzo noto'g'ri" },
            ["SW_COMMAND_NOT_ALLOWED"] = new Dictionary<string, string> { ["ru"] = "Команда не разрешена", ["uz"] = "Buyruq ruxsat etilmagan" },
            ["ERROR_CONFIGURE_SIGNATURE_INVALID"] = new Dictionary<string, string> { ["ru"] = "Неверная конфигурация подписи", ["uz"] = "Imzo sozlamasi noto'g'ri" },
            ["ERROR_CONFIGURE_WRONG_LENGTH"] = new Dictionary<string, string> { ["ru"] = "Неправильная длина конфигурации", ["uz"] = "Sozlamani noto'g'ri uzunligi" },
            ["SW_WRONG_P1P2"] = new Dictionary<string, string> { ["ru"] = "Неверные значения P1P2", ["uz"] = "Noto'g'ri P1P2 qiymatlar" },
            ["ERROR_RECEIPT_INDEX_OUT_OF_BOUNDS"] = new Dictionary<string, string> { ["ru"] = "Индекс чека за пределами допустимого диапазона", ["uz"] = "Chek indeksi cheklov mavjud cheklar orasida emas" },
            ["ERROR_ZREPORT_IS_NOT_OPEN"] = new Dictionary<string, string> { ["ru"] = "z-отчет не открыт", ["uz"] = "Z-hisobot ochilmagan" },
            ["ERROR_CURRENT_ZREPORT_IS_EMPTY"] = new Dictionary<string, string> { ["ru"] = "Текущий Z-отчет пуст", ["uz"] = "Joriy Z-hisob bo'sh" },
            ["ERROR_RECEIPT_NOT_FOUND"] = new Dictionary<string, string> { ["ru"] = "Чек не найден", ["uz"] = "Chek topilmadi" },
            ["ERROR_RECEIPT_COUNT_ZERO"] = new Dictionary<string, string> { ["ru"] = "Нет чека", ["uz"] = "To'lov cheki yo'q" },
            ["ERROR_RECEIPT_STORE_DAYS_LIMIT_EXCEEDED"] = new Dictionary<string, string> { ["ru"] = "Превышен лимит дней хранения чека", ["uz"] = "Chek saqlash kunlarini cheklov limiti o'tib ketdi" },
            ["network error"] = new Dictionary<string, string> { ["ru"] = "Ошибка при соединении. Возникла ошибка подключения к серверу ОФД", ["uz"] = "Tarmoq xatosi. FMO serveriga ulanishda xatolik yuz berdi." },
            ["not valid refund info"] = new Dictionary<string, string> { ["ru"] = "Недействительная информация о возврате средств", ["uz"] = "Noto'g'ri qaytarish ma'lumoti" },
            ["bad refund info passed"] = new Dictionary<string, string> { ["ru"] = "Передана неправильная информация о возврате", ["uz"] = "Noto'g'ri qaytarish ma'lumoti o'tkazildi" },
            ["no refund info passed"] = new Dictionary<string, string> { ["ru"] = "Информация о возврате не передана", ["uz"] = "Qaytarish ma'lumoti o'tkazilmagan" },
            ["fiscal drive failure"] = new Dictionary<string, string> { ["ru"] = "Сбой фискального драйвера", ["uz"] = "Fiskal drayver xatosi" },
            ["fiscal drive locked"] = new Dictionary<string, string> { ["ru"] = "Фискальный драйвер заблокирован", ["uz"] = "Fiskal drayver bloklangan" },
            ["cannot read encrypted zreport info"] = new Dictionary<string, string> { ["ru"] = "Не получается прочитать зашифрованную информацию Z-отчета", ["uz"] = "Shifrlangan Z-hisob ma'lumotlarini o'qib bo'lmayapti" },
            ["unsupported applet version"] = new Dictionary<string, string> { ["ru"] = "Неподдерживаемая версия applet", ["uz"] = "Qo'llab-quvvatlanmaydigan applet versiyasi" },
            ["cannot save receipt in storage"] = new Dictionary<string, string> { ["ru"] = "Не получается сохранить чек в хранилище", ["uz"] = "Saqlama joyida chekni saqlab bo'lmayapti" },
            ["cannot read encrypted receipt info"] = new Dictionary<string, string> { ["ru"] = "Не получается прочитать зашифрованную информацию о чеке", ["uz"] = "Shifrlangan chek ma'lumotlarini o'qib bo'lmayapti" },
            ["cannot encode receipt"] = new Dictionary<string, string> { ["ru"] = "Не получается зашифровать чек", ["uz"] = "Chekni kodlab bo'lmayapti" },
            ["illegal argument"] = new Dictionary<string, string> { ["ru"] = "Недопустимый аргумент", ["uz"] = "Noto'g'ri argument" },
            ["cannot select applet"] = new Dictionary<string, string> { ["ru"] = "Не получается выбрать applet", ["uz"] = "Appletni tanlab bo'lmayapti" },
            ["cannot connect card"] = new Dictionary<string, string> { ["ru"] = "Фискальный модуль не найден, пожалуйста, проверьте наличие фискального модуля и попробуйте снова.", ["uz"] = "Fiskal modul aniqlanmadi, iltimos, fiskal modulni tekshiring va qaytadan urinib ko'ring." },
            ["try later"] = new Dictionary<string, string> { ["ru"] = "Попробуйте снова.", ["uz"] = "Qaytadan urinib ko'ring." },
        };
    }
}
