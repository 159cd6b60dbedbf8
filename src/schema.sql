CREATE TABLE "Templates" ("ID" bigserial PRIMARY KEY, "Name" text);
CREATE TABLE "Fields" ("FieldID" bigserial PRIMARY KEY, "Name" text);
CREATE TABLE "FieldsRelations" ("ID" bigserial PRIMARY KEY, "TemplateID" bigint, "FieldID" bigint, "Formula" text);
CREATE TABLE "Items" ("DocID" bigserial PRIMARY KEY, "TemplateID" bigint NULL, "JSONCache" text);
CREATE TABLE "ItemValues" ("DocID" bigint, "FieldID" bigint, "Value" text, PRIMARY KEY ("DocID", "FieldID"));
CREATE TABLE "ABCalculationsQueue" ("ID" bigserial PRIMARY KEY, "DocID" bigint, "RetriesCount" int NULL, "QueueDate" timestamp DEFAULT now());
