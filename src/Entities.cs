/*
 * NPoco-mapped entities. Item is an Items row whose Template and Values the mapper ignores; the
 * calling code loads and saves them separately. FieldsRelation ties a field to a template with an
 * optional formula, and TemplatesFields bundles those relations with the fields keyed by ID.
 * ABCalculationsQueue is a pending calculation for a document.
 */
using System;
using System.Collections.Generic;
using NPoco;

namespace Shared.Web.Common.Entities {
    using Shared.Web.Common.Entities.Templates;

    [TableName("Items")]
    [PrimaryKey("DocID")]
    public class Item {
        public long DocID { get; set; }
        public long? TemplateID { get; set; }
        /// <summary>
        /// Not a column; the loading code fills it from Templates.
        /// </summary>
        [Ignore]
        public Template Template { get; set; }
        /// <summary>
        /// The document's values keyed by FieldID.
        /// </summary>
        [Ignore]
        public Dictionary<long, string> Values { get; set; }
    }

    [TableName("Fields")]
    public class Field {
        public long FieldID { get; set; }
        public string Name { get; set; }
    }

    [TableName("FieldsRelations")]
    public class FieldsRelation {
        public long TemplateID { get; set; }
        public long FieldID { get; set; }
        /// <summary>
        /// A null or empty formula marks an input field, and the calculation code only touches
        /// fields that have a formula.
        /// </summary>
        public string Formula { get; set; }
    }

    public class PrincipalInfo {
        public static bool IsApplicationAdministrator { get; set; }
    }
}

namespace Shared.Web.Common.Entities.Templates {
    [TableName("Templates")]
    [PrimaryKey("ID")]
    public class Template {
        public long ID { get; set; }
    }

    public class TemplatesFields {
        public List<FieldsRelation> FieldRelations { get; set; }
        public Dictionary<long, Field> FieldsDic { get; set; }
    }
}

namespace Shared.Web.Common.Entities.TopSql {
    [TableName("ABCalculationsQueue")]
    [PrimaryKey("ID")]
    public class ABCalculationsQueue {
        public long ID { get; set; }
        public long DocID { get; set; }
        public int? RetriesCount { get; set; }
        public DateTime QueueDate { get; set; }
    }
}
