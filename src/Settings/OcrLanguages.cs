/*
 * Recognition languages that can be selected, each numbered explicitly from 0 to 31 in
 * alphabetical order of the English name held in its Description attribute, which is the label
 * meant for display.
 */
using System;
using System.ComponentModel;

namespace CEActRecognition.Settings
{
    /// <summary>
    /// Numbers are written out so stored or serialized values keep meaning the same language even
    /// if members are reordered; a new language needs a fresh number rather than a reused one.
    /// </summary>
    [Serializable]
    public enum OcrLanguages
    {
        /// <summary>
        /// ara is zero, so an unset value of this type selects Arabic.
        /// </summary>
        [Description("Arabic")]
        ara = 0,
        [Description("Azerbauijani")]
        aze = 1,
        [Description("Bulgarian")]
        bul = 2,
        /// <summary>
        /// Converting a value to a string yields the member name, not the description, so this one
        /// prints as chi_sim.
        /// </summary>
        [Description("Chinese Simpl")]
        chi_sim = 3,
        [Description("Croatian")]
        hrv = 4,
        [Description("Czech")]
        ces = 5,
        [Description("Danish")]
        dan = 6,
        [Description("Dutch")]
        nld = 7,
        [Description("English")]
        eng = 8,
        [Description("Estonian")]
        est = 9,
        [Description("Finnish")]
        fin = 10,
        [Description("French")]
        fra = 11,
        [Description("German")]
        deu = 12,
        [Description("Greek")]
        grc = 13,
        [Description("Hebrew")]
        heb = 14,
        [Description("Hungarian")]
        hun = 15,
        [Description("Indonesian")]
        ind = 16,
        [Description("Italian")]
        ita = 17,
        [Description("Latvian")]
        lav = 18,
        [Description("Lithuanian")]
        lit = 19,
        [Description("Norwegian")]
        nor = 20,
        [Description("Polish")]
        pol = 21,
        [Description("Portuguese")]
        por = 22,
        [Description("Romanian")]
        ron = 23,
        [Description("Russian")]
        rus = 24,
        [Description("Slovakian")]
        slk = 25,
        [Description("Slovenian")]
        slv = 26,
        [Description("Spanish")]
        spa = 27,
        [Description("Swedish")]
        swe = 28,
        [Description("Turkish")]
        tur = 29,
        [Description("Ukrainian")]
        ukr = 30,
        [Description("Vietnamese")]
        vie = 31
    }
}
