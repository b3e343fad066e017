
/*
 * Declares lic_type_enum, the int-backed enum that the lic_type property converts its stored value
 * to and from.
 */
namespace SyviRo.Utils;



public sealed partial class orm_cfg_data_sources : OrmDataRow
{
    #region class enums

    public enum lic_type_enum : int
    {
      produkce         = 10,
      test             = 20,
      vyvoj            = 30,
      zaloha           = 40,
      jiny             = 90
    };

    #endregion
}
