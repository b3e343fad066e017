
namespace SyviRo.Utils;



public sealed partial class orm_cfg_firm : OrmDataRow
{
}
