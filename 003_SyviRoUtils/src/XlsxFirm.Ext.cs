using BELROREN.Utils.Data.OrmDatabase.OrmConnection;
using BELROREN.Utils.Data.OrmDatabase.OrmData;
using BELROREN.Utils.Data.OrmDatabase.OrmTable;
using BELROREN.Utils.Data.OrmDatabase.OrmParam;

namespace SyviRo.Utils;



public sealed partial class orm_cfg_firm : OrmDataRow
{
}
