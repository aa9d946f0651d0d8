using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq.Expressions;
using System.Data.SqlTypes;
using System.Runtime.CompilerServices;
using Dapper;

namespace Ambulance.BaseClasses
{
    public partial class AmbDb : SqlDbBase
    {
        /// <summary>
        /// Диагнозы в БД
        /// </summary>
        public List<Tuple<string, string>> Diags = null;
    }
}
