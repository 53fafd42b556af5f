/*
 * Defines the fixed catalogue of pitch grades and looks them up either by item or by finish
 * number. The three Base grades seed Build, which derives resin, tar and sap variants for each of
 * 25 pigments, then three wayfinder grades, five tar tints and two special grades, giving 88
 * entries in All. IndexFinish copies All into an array indexed by Finish so that ByFinish is a
 * direct lookup, while Get scans All by drop-prefab name. Static fields initialize in textual
 * order, so Base must stay above All and All above FinishMap, or Build or IndexFinish would fail
 * on a null array.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Pitchit
{
    /// <summary>
    /// Pairs an item prefab name with the quantity needed. Both are fixed at construction, and the
    /// constructor does no checks, so null names and zero or negative amounts pass through
    /// unchanged.
    /// </summary>
    internal sealed class Ingredient
    {
        internal readonly string Prefab;
        internal readonly int Amount;

        internal Ingredient(string id, int n) { Prefab = id; Amount = n; }
    }

    internal static class Grades
    {
        /// <summary>
        /// Resin, Tar and Sap are the finishes given to the three Base grades. The named values
        /// from Magecap to BurnishedHoney are the berry numbers that Build passes to AddPigment for
        /// those pigments.
        /// </summary>
        internal const int Resin = 1, Tar = 2, Sap = 3, Magecap = 7, Charcoal = 11, Ember = 12;
        internal const int Frost = 17, WaxedObsidian = 22, BurnishedHoney = 24;
        /// <summary>
        /// MaxFinish sizes FinishMap at 94 slots, indexes 0 to 93, and must be at least the largest
        /// Finish of any grade, or IndexFinish throws during type initialization. TarTintFirst
        /// starts the five consecutive values 82 to 86 that AddDirect passes as first + i, which
        /// leaves 87 for FrostedSap.
        /// </summary>
        internal const int WayfinderBlue = 79, WayfinderPurple = 80, WayfinderOrange = 81, TarTintFirst = 82, FrostedSap = 87, Stonewash = 93, MaxFinish = 93;
        internal const string StonePowderPrefab = "Pitchit_StonePowder";

        /// <summary>
        /// These are the three root grades that every derived grade in Build is made from.
        /// AddPigment takes Base[0], Base[1] and Base[2] by position, so reordering this array
        /// changes which root each variant uses.
        /// </summary>
        internal static readonly Grade[] Base =
        {
            new Grade("Pitchit_ResinPitch", "Resin pitch", "resin_pitch.png", Resin,
                new Color(0.80f, 0.47f, 0.12f), new Color(1.015f, 1.012f, 1.008f), 4,
                new Ingredient("Resin", 4)),
            new Grade("Pitchit_TarPitch", "Tar pitch", "tar_pitch.png", Tar,
                new Color(0.30f, 0.25f, 0.22f), new Color(0.84f, 0.82f, 0.80f), 24,
                new Ingredient("Resin", 4), new Ingredient("Tar", 2)),
            new Grade("Pitchit_SapPitch", "Sap pitch", "sap_pitch.png", Sap,
                new Color(0.56f, 0.24f, 0.15f), new Color(1.07f, 0.83f, 0.76f), 24,
                new Ingredient("Resin", 4), new Ingredient("Tar", 2), new Ingredient("Sap", 2))
        };

        internal static readonly Grade[] All = Build();
        private static readonly Grade[] FinishMap = IndexFinish();

        /// <summary>
        /// Only the exact value 87 counts. No other number returns true, including the Sap finish
        /// 3.
        /// </summary>
        internal static bool HasFireResistance(int finish) { return finish == FrostedSap; }
        /// <summary>
        /// True only for 93, the Stonewash value, which also equals MaxFinish.
        /// </summary>
        internal static bool HasStonewashReinforcement(int finish) { return finish == Stonewash; }

        /// <summary>
        /// Returns a new array one longer than inputs with tint appended and leaves inputs
        /// untouched, so the shared wayfinder recipe is not altered. For example, the three
        /// wayfinder ingredients become Resin 4, Sap 2, Wisp 1, Thistle 1. A null inputs array
        /// throws.
        /// </summary>
        internal static Ingredient[] WithTint(Ingredient[] inputs, Ingredient tint)
        {
            var result = new Ingredient[inputs.Length + 1];
            Array.Copy(inputs, result, inputs.Length);
            result[inputs.Length] = tint;
            return result;
        }

        /// <summary>
        /// Each grade writes its own slot in turn, so if two grades share a Finish the one later in
        /// All wins. Slots that no grade claims stay null. A Finish below 0 or above MaxFinish
        /// throws IndexOutOfRangeException while the class is being initialized.
        /// </summary>
        private static Grade[] IndexFinish()
        {
            var table = new Grade[MaxFinish + 1];
            foreach (Grade g in All) table[g.Finish] = g;
            return table;
        }

        /// <summary>
        /// The order of this list becomes the order of All, which decides both the first match in
        /// Get and the last write in IndexFinish. Frosted and stone are built early but added only
        /// after the tar tints, so they end up last.
        /// </summary>
        private static Grade[] Build()
        {
            // Starting the list from Base makes the first three entries of All the very same Grade
            // objects held in Base.
            var list = new List<Grade>(Base);
            AddPigment(list, 1, "Raspberry", "Raspberry",
                new Color(0.88f, 0.28f, 0.38f), new Color(0.69f, 0.23f, 0.25f), new Color(1.05f, 0.88f, 0.88f),
                new Color(0.37f, 0.16f, 0.20f), new Color(0.92f, 0.76f, 0.76f),
                new Color(0.62f, 0.18f, 0.22f), new Color(1.10f, 0.75f, 0.71f));
            AddPigment(list, 2, "Blueberries", "Blueberry",
                new Color(0.39f, 0.54f, 0.91f), new Color(0.30f, 0.42f, 0.60f), new Color(0.87f, 0.94f, 1.12f),
                new Color(0.20f, 0.24f, 0.38f), new Color(0.76f, 0.80f, 0.96f),
                new Color(0.35f, 0.18f, 0.38f), new Color(0.80f, 0.62f, 1.30f));
            AddPigment(list, 3, "Cloudberry", "Cloudberry",
                new Color(0.97f, 0.63f, 0.23f), new Color(0.83f, 0.53f, 0.14f), new Color(1.05f, 0.99f, 0.78f),
                new Color(0.40f, 0.30f, 0.17f), new Color(0.92f, 0.85f, 0.62f),
                new Color(0.59f, 0.31f, 0.16f), new Color(1.08f, 0.85f, 0.62f));
            AddPigment(list, 4, "Thistle", "Thistle",
                new Color(0.30f, 0.76f, 0.72f), new Color(0.23f, 0.52f, 0.49f), new Color(0.64f, 1.12f, 1.27f),
                new Color(0.15f, 0.35f, 0.34f), new Color(0.56f, 0.97f, 1.13f),
                new Color(0.27f, 0.44f, 0.44f), new Color(0.72f, 1.02f, 1.20f));
            AddPigment(list, 5, "Guck", "Guck",
                new Color(0.55f, 0.73f, 0.26f), new Color(0.43f, 0.53f, 0.18f), new Color(0.77f, 1.15f, 0.63f),
                new Color(0.29f, 0.39f, 0.13f), new Color(0.66f, 0.99f, 0.54f),
                new Color(0.42f, 0.48f, 0.17f), new Color(0.85f, 1.04f, 0.60f));
            AddPigment(list, 6, "Crystal", "Crystal",
                new Color(0.75f, 0.86f, 0.89f), new Color(0.60f, 0.71f, 0.76f), new Color(1.00f, 1.15f, 1.40f),
                new Color(0.40f, 0.51f, 0.57f), new Color(0.87f, 0.99f, 1.23f),
                new Color(0.62f, 0.63f, 0.70f), new Color(1.02f, 1.04f, 1.36f));
            AddPigment(list, Magecap, "MushroomMagecap", "Magecap",
                new Color(0.41f, 0.78f, 1.00f), new Color(0.26f, 0.55f, 0.79f), new Color(0.67f, 0.98f, 1.64f),
                new Color(0.18f, 0.40f, 0.63f), new Color(0.55f, 0.82f, 1.48f),
                new Color(0.28f, 0.44f, 0.71f), new Color(0.68f, 0.85f, 1.61f));
            AddPigment(list, 8, "Dandelion", "Antique Gold",
                new Color(0.91f, 0.76f, 0.28f), new Color(0.78f, 0.57f, 0.15f), new Color(1.12f, 1.24f, 0.61f),
                new Color(0.49f, 0.37f, 0.13f), new Color(0.97f, 1.05f, 0.55f),
                new Color(0.68f, 0.44f, 0.14f), new Color(1.13f, 1.14f, 0.57f));
            AddPigment(list, 9, "Vineberry", "Burgundy",
                new Color(0.63f, 0.25f, 0.37f), new Color(0.49f, 0.19f, 0.30f), new Color(0.94f, 0.57f, 0.83f),
                new Color(0.31f, 0.13f, 0.22f), new Color(0.76f, 0.50f, 0.74f),
                new Color(0.46f, 0.15f, 0.29f), new Color(0.97f, 0.51f, 0.79f));
            AddPigment(list, 10, "BoneFragments", "Weathered Ivory",
                new Color(0.89f, 0.86f, 0.73f), new Color(0.82f, 0.78f, 0.64f), new Color(1.20f, 1.52f, 1.98f),
                new Color(0.61f, 0.60f, 0.49f), new Color(1.05f, 1.34f, 1.72f),
                new Color(0.74f, 0.69f, 0.56f), new Color(1.17f, 1.43f, 1.83f));
            AddPigment(list, Charcoal, "Coal", "Graphite",
                new Color(0.51f, 0.55f, 0.58f), new Color(0.33f, 0.34f, 0.35f), new Color(0.53f, 0.62f, 0.76f),
                new Color(0.22f, 0.24f, 0.25f), new Color(0.43f, 0.51f, 0.65f),
                new Color(0.28f, 0.27f, 0.29f), new Color(0.54f, 0.57f, 0.69f));
            AddPigment(list, Ember, "SurtlingCore", "Kiln Ember",
                new Color(0.89f, 0.49f, 0.27f), new Color(0.74f, 0.40f, 0.21f), new Color(1.16f, 0.83f, 0.55f),
                new Color(0.53f, 0.29f, 0.15f), new Color(0.98f, 0.70f, 0.45f),
                new Color(0.67f, 0.33f, 0.17f), new Color(1.17f, 0.73f, 0.51f));
            AddPigment(list, 13, "JuteBlue", "Midnight Indigo",
                new Color(0.42f, 0.44f, 0.76f), new Color(0.31f, 0.33f, 0.60f), new Color(0.46f, 0.57f, 1.78f),
                new Color(0.22f, 0.23f, 0.43f), new Color(0.38f, 0.46f, 1.53f),
                new Color(0.30f, 0.27f, 0.51f), new Color(0.50f, 0.51f, 1.68f));
            AddPigment(list, 14, "GreydwarfEye", "Dusty Lilac",
                new Color(0.75f, 0.66f, 0.78f), new Color(0.62f, 0.51f, 0.66f), new Color(0.97f, 0.96f, 1.91f),
                new Color(0.47f, 0.39f, 0.51f), new Color(0.84f, 0.81f, 1.66f),
                new Color(0.58f, 0.44f, 0.59f), new Color(1.02f, 0.86f, 1.83f));
            AddPigment(list, 15, "LoxPelt", "Burnt Chestnut",
                new Color(0.63f, 0.43f, 0.29f), new Color(0.51f, 0.32f, 0.22f), new Color(0.72f, 0.60f, 0.53f),
                new Color(0.36f, 0.23f, 0.16f), new Color(0.58f, 0.49f, 0.45f),
                new Color(0.47f, 0.27f, 0.20f), new Color(0.74f, 0.54f, 0.48f));
            AddPigment(list, 16, "SerpentScale", "Kelp Green",
                new Color(0.37f, 0.60f, 0.41f), new Color(0.26f, 0.44f, 0.26f), new Color(0.43f, 0.87f, 0.64f),
                new Color(0.17f, 0.31f, 0.17f), new Color(0.35f, 0.73f, 0.54f),
                new Color(0.26f, 0.39f, 0.22f), new Color(0.48f, 0.78f, 0.59f));
            AddPigment(list, Frost, "FreezeGland", "Rimewashed",
                new Color(0.67f, 0.81f, 0.95f), new Color(0.49f, 0.65f, 0.78f), new Color(0.64f, 1.15f, 2.44f),
                new Color(0.33f, 0.46f, 0.58f), new Color(0.54f, 0.99f, 2.10f),
                new Color(0.48f, 0.54f, 0.69f), new Color(0.68f, 1.06f, 2.34f));
            AddPigment(list, 18, "Copper", "Verdigris",
                new Color(0.65f, 0.83f, 0.69f), new Color(0.52f, 0.70f, 0.55f), new Color(0.80f, 1.52f, 2.10f),
                new Color(0.36f, 0.50f, 0.38f), new Color(0.68f, 1.30f, 1.83f),
                new Color(0.52f, 0.62f, 0.47f), new Color(0.85f, 1.38f, 2.01f));
            AddPigment(list, 19, "Chitin", "Rose Sandstone",
                new Color(0.84f, 0.61f, 0.55f), new Color(0.60f, 0.48f, 0.38f), new Color(1.33f, 1.08f, 1.46f),
                new Color(0.47f, 0.36f, 0.29f), new Color(1.14f, 0.92f, 1.24f),
                new Color(0.62f, 0.42f, 0.32f), new Color(1.34f, 0.98f, 1.36f));
            AddPigment(list, 20, "CarrotSeeds", "Spring Fern",
                new Color(0.70f, 0.84f, 0.35f), new Color(0.57f, 0.69f, 0.24f), new Color(0.90f, 1.50f, 0.72f),
                new Color(0.40f, 0.51f, 0.17f), new Color(0.76f, 1.30f, 0.61f),
                new Color(0.56f, 0.60f, 0.20f), new Color(0.94f, 1.40f, 0.68f));
            AddPigment(list, 21, "JuteRed", "Ironbrick",
                new Color(0.90f, 0.35f, 0.27f), new Color(0.72f, 0.22f, 0.17f), new Color(1.35f, 0.56f, 0.50f),
                new Color(0.52f, 0.16f, 0.13f), new Color(1.16f, 0.47f, 0.42f),
                new Color(0.68f, 0.17f, 0.14f), new Color(1.38f, 0.49f, 0.46f));
            AddPigment(list, WaxedObsidian, "Obsidian", "Black Plum",
                new Color(0.55f, 0.38f, 0.56f), new Color(0.31f, 0.19f, 0.34f), new Color(0.57f, 0.39f, 1.08f),
                new Color(0.22f, 0.13f, 0.25f), new Color(0.47f, 0.32f, 0.92f),
                new Color(0.31f, 0.16f, 0.33f), new Color(0.59f, 0.35f, 1.02f));
            AddPigment(list, 23, "ElderBark", "Driftwood",
                new Color(0.69f, 0.65f, 0.59f), new Color(0.52f, 0.47f, 0.41f), new Color(0.82f, 0.84f, 1.16f),
                new Color(0.38f, 0.35f, 0.32f), new Color(0.70f, 0.72f, 1.00f),
                new Color(0.51f, 0.41f, 0.38f), new Color(0.86f, 0.75f, 1.09f));
            AddPigment(list, BurnishedHoney, "Honey", "Burnished Honey",
                new Color(0.96f, 0.67f, 0.31f), new Color(0.83f, 0.50f, 0.16f), new Color(1.46f, 1.05f, 0.45f),
                new Color(0.62f, 0.36f, 0.13f), new Color(1.23f, 0.88f, 0.38f),
                new Color(0.80f, 0.40f, 0.14f), new Color(1.47f, 0.92f, 0.41f));
            AddPigment(list, 25, "Ooze", "Sea Glass",
                new Color(0.59f, 0.90f, 0.89f), new Color(0.45f, 0.76f, 0.78f), new Color(0.96f, 1.78f, 3.00f),
                new Color(0.33f, 0.56f, 0.59f), new Color(0.81f, 1.55f, 2.62f),
                new Color(0.46f, 0.66f, 0.70f), new Color(1.00f, 1.64f, 2.88f));
            // Kept in a local because the purple and orange grades extend its ingredient list
            // through WithTint.
            var wayfinder = new Grade("Pitchit_WayfinderBlue", "Wayfinder pitch: Neon Blue", "resin_pitch.png",
                WayfinderBlue, new Color(0.14f, 0.64f, 0.99f), new Color(0.88f, 0.98f, 1.16f),
                new Color(0.075f, 0.49f, 0.90f), 24,
                new Ingredient("Resin", 4), new Ingredient("Sap", 2), new Ingredient("Wisp", 1));
            list.Add(wayfinder);
            list.Add(new Grade("Pitchit_WayfinderPurple", "Wayfinder pitch: Neon Purple", "resin_pitch.png",
                WayfinderPurple, new Color(0.72f, 0.30f, 0.90f), new Color(0.99f, 0.85f, 1.15f),
                new Color(0.56f, 0.16f, 0.92f), 24, WithTint(wayfinder.Ingredients, new Ingredient("Thistle", 1))));
            list.Add(new Grade("Pitchit_WayfinderOrange", "Wayfinder pitch: Neon Orange", "resin_pitch.png",
                WayfinderOrange, new Color(0.93f, 0.49f, 0.13f), new Color(1.15f, 0.94f, 0.77f),
                new Color(0.93f, 0.24f, 0.038f), 24, WithTint(wayfinder.Ingredients, new Ingredient("Cloudberry", 1))));
            // Unlike the Base sap pitch, this recipe has no Tar, only Resin 4 and Sap 2.
            var frosted = new Grade("Pitchit_FrostedSapPitch", "Sap pitch: Frosted", "sap_pitch.png",
                FrostedSap, new Color(0.54f, 0.73f, 0.86f), new Color(0.72f, 1.08f, 1.68f),
                24, new Ingredient("Resin", 4), new Ingredient("Sap", 2));
            var stone = new Grade("Pitchit_StonewashPitch", "Stonewash pitch", "resin_pitch.png",
                Stonewash, new Color(0.84f, 0.84f, 0.79f), new Color(1.38f, 1.68f, 2.14f),
                24, new Ingredient(StonePowderPrefab, 4), new Ingredient("Resin", 4), new Ingredient("Iron", 1));
            // Derives five tinted grades from the Tar pitch root, passing 82 to 86 as the first
            // number.
            AddDirect(list, Base[1], TarTintFirst,
                new[] { "Emberwood", "Midnight Blue", "Dark Marigold", "Bog Teal", "Moss Amber" },
                new[] { new Color(0.88f, 0.57f, 0.57f), new Color(0.56f, 0.66f, 1.15f), new Color(1.12f, 0.81f, 0.48f),
                        new Color(0.49f, 0.91f, 0.94f), new Color(0.73f, 0.95f, 0.53f) },
                new[] { new Color(0.49f, 0.22f, 0.24f), new Color(0.22f, 0.29f, 0.56f), new Color(0.54f, 0.34f, 0.17f),
                        new Color(0.19f, 0.44f, 0.46f), new Color(0.35f, 0.46f, 0.20f) });
            list.Add(frosted);
            list.Add(stone);
            return list.ToArray();
        }

        /// <summary>
        /// Pairs each of the five fixed berry prefabs with the entry at the same index in names,
        /// glazes and accents. Each array therefore needs at least five entries or the loop throws,
        /// and any extra entries are ignored. For i = 0 with first 82, the grade gets Raspberry ×1,
        /// the name Emberwood and the numbers 82 and 26. accents[i] fills both the first and the
        /// last colour argument.
        /// </summary>
        private static void AddDirect(List<Grade> list, Grade basis, int first, string[] names, Color[] glazes, Color[] accents)
        {
            string[] berries = { "Raspberry", "Blueberries", "Cloudberry", "Thistle", "Dandelion" };
            for (int i = 0; i < berries.Length; i++)
                list.Add(new Grade(basis, new Ingredient(berries[i], 1), names[i],
                    first + i, 26 + i, accents[i], glazes[i], accents[i]));
        }

        /// <summary>
        /// Adds three grades for one pigment, built from the resin, tar and sap roots in that order
        /// with the matching hand and glaze colours. All three share the prefab, label, berry
        /// number and accent. Each of the 25 calls in Build therefore contributes three consecutive
        /// entries to All.
        /// </summary>
        private static void AddPigment(List<Grade> list, int berry, string prefab, string label, Color accent,
                Color resinHand, Color resinGlaze, Color tarHand, Color tarGlaze, Color sapHand, Color sapGlaze)
        {
            list.Add(new Grade(Base[0], prefab, label, berry, resinHand, resinGlaze, accent));
            list.Add(new Grade(Base[1], prefab, label, berry, tarHand, tarGlaze, accent));
            list.Add(new Grade(Base[2], prefab, label, berry, sapHand, sapGlaze, accent));
        }

        /// <summary>
        /// Scans All in order, comparing the drop prefab's name with each Prefab, and returns the
        /// first match. A null item, a null drop prefab or an unknown name gives null.
        /// </summary>
        internal static Grade Get(ItemDrop.ItemData item)
        {
            if (item?.m_dropPrefab == null) return null;
            foreach (Grade g in All)
                if (item.m_dropPrefab.name == g.Prefab) return g;
            return null;
        }

        /// <summary>
        /// Zero, negative values and anything past 93 return null without indexing. An in-range
        /// finish that no grade claims also yields null from its empty slot. For example,
        /// ByFinish(0) and ByFinish(94) both return null.
        /// </summary>
        internal static Grade ByFinish(int finish)
        {
            return finish > 0 && finish < FinishMap.Length ? FinishMap[finish] : null;
        }
    }
}
