#pragma warning disable CS1591,CS0108,CS0114,CS0162,CS0219,CS0414

namespace SyviRo.Utils
{
    /// <summary>
    /// Each value must match the Baze.pFilterOperators constant noted beside it. A negation cannot
    /// be derived by adding 5: 10/15 and 80/85 differ by 5, but 20/30 and 72/74 do not.
    /// </summary>
    public enum FilterOperatorsEnum
    {
        Zacina = 10,  // 10 = Baze.pFilterOperators.Zacina
        NegaceZacina = 15,  // 15 = Baze.pFilterOperators.NegaceZacina
        ShodujeSe = 20,  // 20 = Baze.pFilterOperators.ShodujeSe
        NegaceShodujeSe = 30,  // 30 = Baze.pFilterOperators.NegaceShodujeSe
        Mensi = 40,  // 40 = Baze.pFilterOperators.Mensi
        MensiNeboRovno = 50,  // 50 = Baze.pFilterOperators.MensiNeboRovno
        Vetsi = 60,  // 60 = Baze.pFilterOperators.Vetsi
        VetsiNeboRovno = 70,  // 70 = Baze.pFilterOperators.VetsiNeboRovno
        AsponJeden = 72,  // 72 = Baze.pFilterOperators.AsponJeden
        NegaceAsponJeden = 74,  // 74 = Baze.pFilterOperators.NegaceAsponJeden
        Vsechny = 76,  // 76 = Baze.pFilterOperators.Vsechny
        NegaceVsechny = 78,  // 78 = Baze.pFilterOperators.NegaceVsechny
        RozsahOdDo = 80,  // 80 = Baze.pFilterOperators.RozsahOdDo
        NegaceRozsahOdDo = 85,  // 85 = Baze.pFilterOperators.NegaceRozsahOdDo
        Vycet = 90,  // 90 = Baze.pFilterOperators.Vycet
        NegaceVycet = 95,  // 95 = Baze.pFilterOperators.NegaceVycet
        LevaZavorka = 100, // 100= Baze.pFilterOperators.LevaZavorka
        PravaZavorka = 105, // 105= Baze.pFilterOperators.PravaZavorka
        AZaroven = 110, // 110= Baze.pFilterOperators.AZaroven
        Nebo = 115,  // 115= Baze.pFilterOperators.Nebo
        ZacinaNeboPrazdne = 130,  // 130= Baze.pFilterOperators.ZacinaNeboPrazdne
    }

    /// <summary>
    /// Interface for classes that are allow to close form
    /// </summary>
    public interface ICloseable
    {
        /// <summary>
        /// Method for close class.
        /// </summary>
        void Close();
    }
}
#pragma warning restore CS1591,CS0108,CS0114,CS0162,CS0219,CS0414
