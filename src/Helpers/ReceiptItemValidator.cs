/*
 * Checks receipt items before sale and collects every problem into one ReceiptValidationResult, so
 * that all errors can be shown together. ValidateItems runs the checks for each item, then the
 * duplicate-label check, then, if the batch setting is on, one marking-code request for the whole
 * receipt. Each item's (SPIC, ismark) pair is gathered so the batch step can avoid repeating
 * database lookups. `result.TasnifNotAvailable` is set from marking API replies and read by later
 * checks to skip further calls. Draught validation can change an item's PackageCode and Amount in
 * place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using NorbeRex.Dbs;
using NorbeRex.FiscalDriveModels;
using NorbeRex.Models;
using NorbeRex.MXIK;
using NorbeRex.Properties;

namespace NorbeRex.Helpers
{
    public static class ReceiptItemValidator
    {
        public static ReceiptValidationResult ValidateItems(
            List<Item> items,
            long receivedCash,
            bool tasnifNotAvailable = false)
        {
            // The flag starts from the caller's value, so per-item API calls are skipped from the
            // outset when it is true.
            var result = new ReceiptValidationResult { TasnifNotAvailable = tasnifNotAvailable };
            
            // Only skip validation if checks are disabled for localhost
            // If POSSystem == "localhost" but checks are enabled, validation should still run
            if (AppSettings.Default.POSSystem == "localhost" && !AppSettings.Default.EnableCheck)
            {
                // Checks are off for this setup, so the result has no errors and the flag is
                // cleared.
                result.TasnifNotAvailable = false;
                return result;
            }

            // With batch validation on, ValidateMarking skips its own API call, and
            // ValidateMarkingBatch sends all codes in one request after the loop.
            var batchMarkingValidation = AppSettings.Default.BatchMarkingValidation;
            var mxikIsmarklist = new List<(string spic, int ismark)>();
            
            foreach (var item in items)
            {
                // A pair is recorded for every item, including failed ones; items missing a code
                // contribute ismark 0.
                mxikIsmarklist.Add(ValidateItem(item, receivedCash, result, skipMarkingApiCall: batchMarkingValidation));
            }

            // Runs over all items whatever the per-item results were, so a repeated label is
            // reported even alongside other errors.
            CheckDuplicateLabels(items, result);
            
            if (batchMarkingValidation)
            {
                ValidateMarkingBatch(items, result, mxikIsmarklist);
            }

            // If the caller passed true, the flag is cleared before returning; otherwise it keeps
            // whatever the last marking API call set.
            if (tasnifNotAvailable)
            {
                result.TasnifNotAvailable = false;
            }

            return result;
        }

        /// <summary>
        /// Returns the item's SPIC and its ismark value, which is 0 when a code is missing. From
        /// HasMXIK, Item1 means found, Item2 is used as ismark, Item3 as the cash-sale value and
        /// Item4 as the error text.
        /// </summary>
        private static (string, int) ValidateItem(Item item, long receivedCash, ReceiptValidationResult result, bool skipMarkingApiCall = false)
        {
            if (string.IsNullOrEmpty(item.SPIC) || string.IsNullOrEmpty(item.PackageCode))
            {
                ValidateSpicAndPackageCode(item, result);
                return (item.SPIC, 0);
            }

            // On a miss, FetchAndSave is tried once and the lookup repeated only if it succeeds.
            // If the item is still unknown, the error is added and no further check runs for this
            // item.
            var mxikInfo = ProductsDbManager.HasMXIK(item.SPIC, item.PackageCode);

            if (!mxikInfo.Item1)
            {
                if (ProductsMXIKHelper.FetchAndSave(item.SPIC))
                {
                    mxikInfo = ProductsDbManager.HasMXIK(item.SPIC, item.PackageCode);
                }

                if (!mxikInfo.Item1)
                {
                    result.AddError($"{item.Name}. {mxikInfo.Item4}");
                    return (item.SPIC, mxikInfo.Item2);
                }
            }

            ValidateMaxPrice(item, receivedCash, result, mxikInfo.Item3);

            // A label with any Cyrillic letter is rejected, whether or not the product needs
            // marking.
            if (!string.IsNullOrWhiteSpace(item.Label) && Regex.IsMatch(item.Label, "[А-Яа-яЁё]"))
            {
                result.AddError($"Маркировка товара {item.Name} - {item.Label} содержит недопустимые символы (допускаются латинские буквы, цифры и специальные символы)");
            }

            // Draught items are checked by ValidateRozliv instead of the marking checks.
            if (!item.IsRozliv)
            {
                ValidateMarking(item, receivedCash, result, mxikInfo.Item2, skipMarkingApiCall);
            }
            else
            {
                ValidateRozliv(item, result);
            }

            return (item.SPIC, mxikInfo.Item2);
        }

        /// <summary>
        /// Sends one marking request for the whole receipt. If any non-draught item has a label,
        /// unlabelled items are left out. For example, for A (labelled), B (unlabelled) and C
        /// (draught), only A is considered. If no item has a label, every non-draught item is
        /// considered, so a failing reply becomes a "requires a marking code" error per product.
        /// </summary>
        private static void ValidateMarkingBatch(
            List<Item> items,
            ReceiptValidationResult result,
            List<(string spic, int ismark)> mxikIsmarklist)
        {
            if (result.TasnifNotAvailable || (AppSettings.Default.POSSystem == "localhost" && !AppSettings.Default.CheckMark))
            {
                return;
            }
            
            var productsForValidation = new List<ValidationMarkingCodeProductModel>();
            var hasMarkingCodes = items.Any(a => !a.IsRozliv && !string.IsNullOrEmpty(a.Label));

            foreach (var item in items)
            {
                if (item.IsRozliv || (string.IsNullOrEmpty(item.Label) && hasMarkingCodes))
                {
                    continue;
                }

                if (MarkingDbManager.ShouldBeIgnored(item.SPIC))
                {
                    Logger.Info($"The product with spic: {item.SPIC} will be ignored in batch.");
                    continue;
                }
                
                // The cast to int? makes a missing cache entry come back as null rather than 0. A
                // miss is looked up in the database and added to the cache for later items.
                var mxikIsmark = mxikIsmarklist.Where(w => !string.IsNullOrEmpty(w.spic) && w.spic == item.SPIC).Select(s => (int?)s.ismark).FirstOrDefault();
                if (!mxikIsmark.HasValue)
                {
                    var mxikInfo = ProductsDbManager.HasMXIK(item.SPIC, item.PackageCode);
                    mxikIsmark = mxikInfo.Item2;
                    mxikIsmarklist.Add((item.SPIC, mxikInfo.Item2));
                }
                
                // Only products with ismark 1 are sent. Items with the same SPIC and PackageCode
                // are merged into one entry holding all their labels; for example, two labelled
                // units give kmIds of length 2 and amount 2.
                if (mxikIsmark == 1)
                {
                    var product = productsForValidation.Find(p => 
                        p.productCode == item.SPIC && p.packageCode == item.PackageCode);
                    
                    if (product != null)
                    {
                        var kmIds = product.kmIds;
                        Array.Resize(ref kmIds, kmIds.Length + 1);
                        kmIds[kmIds.Length - 1] = item.Label;
                        product.kmIds = kmIds;
                        product.amount = product.kmIds.Length;
                    }
                    else
                    {
                        productsForValidation.Add(new ValidationMarkingCodeProductModel
                        {
                            productCode = item.SPIC,
                            packageCode = item.PackageCode,
                            amount = 1,
                            kmIds = new[] { item.Label }
                        });
                    }
                }
            }

            if (productsForValidation.Count == 0)
            {
                return;
            }

            var validationResult = CheckMarkingCode.ValidationMarkingCode(
                AppSettings.Default.INN, productsForValidation.ToArray());
            // The flag is copied from the reply's isTasnifNotAvailable value, so a later
            // ValidateMarking call reads it.
            result.TasnifNotAvailable = validationResult.isTasnifNotAvailable;

            // One error with the API message is added only when the flag is clear and labels
            // exist. Any other failed reply adds a "requires a marking code" error for each
            // product sent.
            if (!validationResult.isValid && !result.TasnifNotAvailable && hasMarkingCodes)
            {
                result.AddError($"Ошибка проверки маркировки: {validationResult.errorMsg}");
            }
            else if (!validationResult.isValid)
            {
                foreach (var product in productsForValidation)
                {
                    var item = items.FirstOrDefault(f => 
                        f.SPIC == product.productCode && f.PackageCode == product.packageCode);
                    result.AddError($"Товар \"{item.Name}\" требует ввода кода маркировки.");
                }
            }
        }

        /// <summary>
        /// Called only when at least one code is empty. It adds one error naming which code is
        /// missing, or both.
        /// </summary>
        private static void ValidateSpicAndPackageCode(Item item, ReceiptValidationResult result)
        {
            if (string.IsNullOrEmpty(item.SPIC) && string.IsNullOrEmpty(item.PackageCode))
            {
                result.AddError($"{item.Name}. ИКПУ и код упаковки не заполнены");
                return;
            }

            if (string.IsNullOrEmpty(item.SPIC))
            {
                result.AddError($"{item.Name}. ИКПУ не заполнен");
                return;
            }

            if (string.IsNullOrEmpty(item.PackageCode))
            {
                result.AddError($"{item.Name}. Код упаковки не заполнен");
            }
        }

        /// <summary>
        /// Applies only when some cash was received. The cash-sale value from HasMXIK is overridden
        /// to 2 for the SPIC prefixes checked below. Then -1 reports a lookup error, 0 allows
        /// cashless payment only, and 1 rejects a price of 2500000000 or more. Any other value,
        /// including 2, passes.
        /// </summary>
        private static void ValidateMaxPrice(Item item, long receivedCash, ReceiptValidationResult result, int cashSale)
        {
            if (receivedCash <= 0)
            {
                return;
            }
            
            if (IsCashSale2(item.SPIC))
            {
                cashSale = 2;
            }

            if (CanBeSoldByCash(item.SPIC))
            {
                cashSale = 2;
            }
            
            if (cashSale == -1)
            {
                result.AddError($"{item.Name}. Ошибка получения инфо с tasnif по ИКПУ {item.SPIC}");
                return;
            }

            switch (cashSale)
            {
                case 0:
                    result.AddError($"{item.Name}. Оплата возможна только по безналичному расчету");
                    break;
                case 1:
                    if (item.Price >= 2500000000)
                    {
                        result.AddError($"{item.Name}. Цена товара превышает 25 млн. Оплата возможна только по безналичному расчету");
                    }
                    break;
            }
        }

        /// <summary>
        /// Returns early for draught items, products with ismark other than 1, cash-sale prefixes
        /// without a label, and localhost with CheckMark off. A label already stored by
        /// MarkingDbManager is reported as used. Cash-sale items stop after that check. The rest
        /// get a single-item API request unless batch mode or the flag skips it.
        /// </summary>
        private static void ValidateMarking(Item item, long receivedCash, ReceiptValidationResult result, int ismark, bool skipApiCall = false)
        {
            var isCashSale = IsCashSale2(item.SPIC);

            if (item.IsRozliv || ismark != 1 || (isCashSale && string.IsNullOrEmpty(item.Label)) 
                || (AppSettings.Default.POSSystem == "localhost" && !AppSettings.Default.CheckMark))
            {
                return;
            }
            
            
            if (MarkingDbManager.ShouldBeIgnored(item.SPIC))
            {
                Logger.Info($"The product with spic: {item.SPIC} will be ignored.");
                return;
            }
            
            if (!string.IsNullOrEmpty(item.Label))
            {
                if (MarkingDbManager.HasInDb(item.Label, item.SPIC))
                {
                    result.AddError($"Товар \"{item.Name}\". Маркировка уже использована");
                }
            }

            if (isCashSale)
            {
                return;
            }

            if (ismark == -1)
            {
                result.AddError($"{item.Name}. Ошибка получения инфо с tasnif по ИКПУ {item.SPIC}");
                return;
            }
            
            if (skipApiCall || result.TasnifNotAvailable)
            {
                return;
            }

            ValidationMarkingCodeProductModel[] products =
            {
                new ValidationMarkingCodeProductModel
                {
                    productCode = item.SPIC,
                    packageCode = item.PackageCode,
                    amount = 1,
                    kmIds = [item.Label]
                }
            };

            var validationResult = CheckMarkingCode.ValidationMarkingCode(AppSettings.Default.INN, products);
            
            result.TasnifNotAvailable = validationResult.isTasnifNotAvailable;

            // An invalid labelled item gets the API message, unless the reply set the flag. An
            // invalid item without a label is told a marking code is required.
            if (!validationResult.isValid && !string.IsNullOrEmpty(item.Label))
            {
                if (!result.TasnifNotAvailable)
                {
                    result.AddError($"Товар \"{item.Name}\". {validationResult.errorMsg}.");
                }
            }
            else if (!validationResult.isValid)
            {
                result.AddError($"Товар \"{item.Name}\" требует ввода кода маркировки.");
            }
        }

        /// <summary>
        /// MlAmount must be positive and the SPIC must be in the draught list. When sale is
        /// permitted, or the FractionalSale setting is on, and the entry has a PackageCode, the
        /// item is changed in place. For example, Amount 2 with MlAmount 500 becomes 1000, so
        /// validating the same item again multiplies it again.
        /// </summary>
        private static void ValidateRozliv(Item item, ReceiptValidationResult result)
        {
            if (!item.IsRozliv)
            {
                return;
            }

            if (item.MlAmount <= 0)
            {
                result.AddError($"{item.Name}. Не заполнено свойство ML для розлив товара");
                return;
            }

            var rozliv = RozlivMXIKHelper.Get(item.SPIC, item.PackageCode);

            if (rozliv != null)
            {
                if (rozliv.Permitted || AppSettings.Default.FractionalSale)
                {
                    if (!string.IsNullOrEmpty(rozliv.PackageCode))
                    {
                        item.PackageCode = rozliv.PackageCode;
                        item.Amount *= item.MlAmount;
                    }
                }
                else
                {
                    result.AddError($"{item.Name}. Не разрешена продажа на розлив");
                }
            }
            else
            {
                result.AddError($"{item.Name}. ИКПУ {item.SPIC} отсутствует в списке разливных товаров. Мл {item.MlAmount}");
            }
        }

        /// <summary>
        /// Empty labels are ignored. For example, labels X, X, Y, Y add a header line, then X and Y
        /// each on their own line; a single repeated label gives a one-line message instead.
        /// </summary>
        private static void CheckDuplicateLabels(List<Item> items, ReceiptValidationResult result)
        {
            if (items.Count <= 1)
            {
                return;
            }

            var duplicates = items
                .Where(w => !string.IsNullOrEmpty(w.Label))
                .GroupBy(g => g.Label)
                .Where(w => w.Count() > 1)
                .Select(s => s.Key)
                .ToList();

            if (duplicates.Count > 1)
            {
                result.AddError("Маркировки несколько раз добавлены в чек. Список маркировок:");
                foreach (var duplicate in duplicates)
                {
                    result.AddError(duplicate);
                }
            }
            else if (duplicates.Count == 1)
            {
                result.AddError($"Маркировка {duplicates[0]} несколько раз добавлена в чек.");
            }
        }

        /// <summary>
        /// True only when cash sale is allowed in settings and the SPIC starts with one of the
        /// listed prefixes.
        /// </summary>
        private static bool IsCashSale2(string SPIC)
        {
            return AppSettings.Default.CashSaleAllowed
                   && !string.IsNullOrEmpty(SPIC) 
                   && (SPIC.StartsWith("02203") || SPIC.StartsWith("02204") || SPIC.StartsWith("02205") 
                       || SPIC.StartsWith("02206") || SPIC.StartsWith("02208") || SPIC.StartsWith("024"));
        }
        
        /// <summary>
        /// Covers only the "024" prefix, which IsCashSale2 also accepts.
        /// </summary>
        private static bool CanBeSoldByCash(string spic)
        {
            return AppSettings.Default.CashSaleAllowed && !string.IsNullOrEmpty(spic) && spic.StartsWith("024");
        }
    }
}
