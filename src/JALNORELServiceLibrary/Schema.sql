-- Jalnorel CMS database (SQLite): schema and seed data.
-- Guids are stored as text, booleans as 0/1, dates as 'yyyy-MM-dd HH:mm:ss.fff'.

CREATE TABLE [User] (
    ContentId TEXT PRIMARY KEY,
    Title TEXT NOT NULL,
    Slug TEXT,
    UserName TEXT NOT NULL UNIQUE COLLATE NOCASE,
    Password TEXT,
    Email TEXT,
    IsLDAPUser INTEGER,
    IsActive INTEGER NOT NULL DEFAULT 1
);

CREATE TABLE Role (
    Id TEXT PRIMARY KEY,
    Title TEXT NOT NULL,
    Slug TEXT NOT NULL,
    IsActive INTEGER NOT NULL DEFAULT 1
);

CREATE TABLE UserRole (
    UserId TEXT NOT NULL REFERENCES [User](ContentId),
    RoleId TEXT NOT NULL REFERENCES Role(Id),
    PRIMARY KEY (UserId, RoleId)
);

CREATE TABLE Site (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Title TEXT NOT NULL,
    Domain TEXT
);

CREATE TABLE SiteLanguage (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    ContentId TEXT NOT NULL UNIQUE,
    SiteId INTEGER NOT NULL REFERENCES Site(Id),
    Title TEXT NOT NULL,
    Slug TEXT NOT NULL,
    IsActive INTEGER NOT NULL DEFAULT 1,
    UpdateDate TEXT
);

CREATE TABLE Page (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    ParentPageId INTEGER REFERENCES Page(Id),
    SiteLanguageId INTEGER NOT NULL REFERENCES SiteLanguage(Id),
    ListId INTEGER,
    IsParametrized INTEGER NOT NULL DEFAULT 0,
    Title TEXT NOT NULL,
    Slug TEXT,
    Layout TEXT,
    [Order] INTEGER NOT NULL DEFAULT 0,
    CreatedBy TEXT,
    UpdatedBy TEXT,
    CreateDate TEXT,
    UpdateDate TEXT
);

CREATE TABLE Setting (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    DataCacheOption INTEGER NOT NULL DEFAULT 0,
    DataCacheDuration INTEGER NOT NULL DEFAULT 0,
    MemCachedServer TEXT, MemcachedPoolName TEXT, MemcachedServerPort INTEGER NOT NULL DEFAULT 0,
    IsMailServerAuthenticated INTEGER, MailServerUserName TEXT, MailServerPassword TEXT, MailServer TEXT, MailServerPort INTEGER NOT NULL DEFAULT 0,
    IsProxyEnabled INTEGER, ProxyServer TEXT, ProxyServerPort INTEGER NOT NULL DEFAULT 0, IsProxyServerAuthenticated INTEGER, ProxyUserName TEXT, ProxyPassword TEXT,
    UserAuthenticationOption INTEGER NOT NULL DEFAULT 1,
    LdapServer TEXT, LdapServerPort INTEGER NOT NULL DEFAULT 0, LdapServerUserName TEXT, LdapServerPassword TEXT,
    UpdateDate TEXT, UpdatedBy TEXT,
    ManagementLogoUrl TEXT, SaveTheDataInPlace INTEGER NOT NULL DEFAULT 0, IsXsltActive INTEGER NOT NULL DEFAULT 0,
    YouTubeApplicationName TEXT, YouTubeDeveloperKey TEXT, YouTubeUserName TEXT, YouTubePassword TEXT,
    GuestUserId TEXT, DefaultSiteLanguageId INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE Log (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    TargetResource TEXT,
    EventCode TEXT,
    EventDetails TEXT,
    Type TEXT,
    CreateDate TEXT NOT NULL
);

-- Seed: the administrator (user name "admin", password "Admin.123"), its role, one site with two languages, the settings row.
INSERT INTO Role (Id, Title, Slug, IsActive) VALUES ('6a1f3c2e-0d4b-4e7a-9c11-2f6b8d0e5a01', 'Admin', 'admin', 1);
INSERT INTO [User] (ContentId, Title, Slug, UserName, Password, Email, IsLDAPUser, IsActive)
VALUES ('0b9d6a43-52e1-4c0f-8f6e-3d2a71c4b902', 'Administrator', 'admin', 'admin', '7FE997C8D3B2DD1A1AE5E76B0ACC6084', 'admin@localhost', 0, 1);
INSERT INTO UserRole (UserId, RoleId) VALUES ('0b9d6a43-52e1-4c0f-8f6e-3d2a71c4b902', '6a1f3c2e-0d4b-4e7a-9c11-2f6b8d0e5a01');
INSERT INTO Site (Id, Title, Domain) VALUES (1, 'Jalnorel', 'localhost');
INSERT INTO SiteLanguage (Id, ContentId, SiteId, Title, Slug, IsActive, UpdateDate) VALUES (1, 'c3e8a1d4-7b2f-4a90-b5e6-1f0d9c8b7a61', 1, 'Türkçe', 'tr', 1, '2026-01-01 00:00:00.000');
INSERT INTO SiteLanguage (Id, ContentId, SiteId, Title, Slug, IsActive, UpdateDate) VALUES (2, 'd4f9b2e5-8c3a-4ba1-a6f7-2a1e0d9c8b72', 1, 'English', 'en', 1, '2026-01-01 00:00:00.000');
INSERT INTO Setting (Id, UserAuthenticationOption, DefaultSiteLanguageId, UpdateDate) VALUES (1, 1, 1, '2026-01-01 00:00:00.000');

CREATE TABLE PagePlugin (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    PageId INTEGER NOT NULL REFERENCES Page(Id),
    PluginName TEXT NOT NULL,
    IsVisible INTEGER NOT NULL DEFAULT 1,
    [Order] INTEGER NOT NULL DEFAULT 0,
    OutputCacheDuration INTEGER,
    IsOutputCacheParametrized INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE PagePluginProperty (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    PagePluginId INTEGER NOT NULL REFERENCES PagePlugin(Id),
    [Key] TEXT NOT NULL,
    Value TEXT
);

CREATE TABLE List (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Title TEXT NOT NULL,
    TableName TEXT NOT NULL UNIQUE COLLATE NOCASE,
    Type INTEGER NOT NULL DEFAULT 1,
    IsActive INTEGER NOT NULL DEFAULT 1,
    CreatedBy TEXT, CreateDate TEXT, UpdatedBy TEXT, UpdateDate TEXT
);

CREATE TABLE ListColumn (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    ListId INTEGER NOT NULL REFERENCES List(Id),
    Title TEXT NOT NULL,
    FieldName TEXT NOT NULL,
    Type INTEGER NOT NULL,
    DecimalDigitCount INTEGER NOT NULL DEFAULT 0,
    IsMultiLanguage INTEGER NOT NULL DEFAULT 0, IsUnique INTEGER NOT NULL DEFAULT 0, IsUniquification INTEGER NOT NULL DEFAULT 0,
    MinLength INTEGER, MaxLength INTEGER,
    IsReadOnly INTEGER NOT NULL DEFAULT 0, IsHidden INTEGER NOT NULL DEFAULT 0, IsSystem INTEGER NOT NULL DEFAULT 0,
    IsUnLimited INTEGER NOT NULL DEFAULT 0, IsFilter INTEGER NOT NULL DEFAULT 0, IsRequired INTEGER NOT NULL DEFAULT 0,
    IsGrid INTEGER NOT NULL DEFAULT 0, IsAutoGenerated INTEGER NOT NULL DEFAULT 0,
    AutoGenerateColumnName TEXT, AutoGenerateRegEx TEXT, DefaultValue TEXT, DefaultInsertValue TEXT, DefaultUpdateValue TEXT,
    IsStoredInDb INTEGER NOT NULL DEFAULT 1,
    SortOrder INTEGER NOT NULL DEFAULT 0,
    CreatedBy TEXT, CreateDate TEXT, UpdatedBy TEXT, UpdateDate TEXT,
    UNIQUE (ListId, FieldName)
);

CREATE TABLE ListPermission (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    ListId INTEGER NOT NULL REFERENCES List(Id),
    RoleId TEXT NOT NULL REFERENCES Role(Id),
    AllowRead INTEGER NOT NULL DEFAULT 0, AllowChange INTEGER NOT NULL DEFAULT 0, AllowDelete INTEGER NOT NULL DEFAULT 0,
    CreateBy TEXT, CreateDate TEXT, UpdateBy TEXT, UpdateDate TEXT
);

CREATE TABLE ListWorkflow (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    ListId INTEGER NOT NULL REFERENCES List(Id),
    RoleId TEXT NOT NULL REFERENCES Role(Id),
    Title TEXT,
    IsEdit INTEGER NOT NULL DEFAULT 0,
    [Order] INTEGER NOT NULL DEFAULT 0,
    CreateBy TEXT, CreateDate TEXT, UpdateBy TEXT, UpdateDate TEXT
);

CREATE TABLE ListRelation (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    ListId INTEGER NOT NULL REFERENCES List(Id),
    ListColumnId INTEGER NOT NULL REFERENCES ListColumn(Id),
    RelatedListId INTEGER NOT NULL REFERENCES List(Id),
    RelatedListTableName TEXT NOT NULL
);

-- The column types: 9, 19, 21, 22, 23 and 26 (ListFieldType.File) are the ones ListItemController reads; 1 is the data sources' MString.
CREATE TABLE DataType (
    DataType INTEGER PRIMARY KEY,
    DataTypeName TEXT NOT NULL
);
INSERT INTO DataType (DataType, DataTypeName) VALUES (1, 'Metin'), (2, 'Uzun metin'), (3, 'Tam sayı'), (9, 'Tarih'), (19, 'Ondalık sayı'),
    (21, 'Evet/Hayır'), (22, 'Tarih ve saat'), (23, 'Saat'), (26, 'Dosya'), (50, 'Sorgu');

-- One row per list item: its current version (LiveBundleGuid), whether that version is published, and its open task.
CREATE TABLE Content (
    ContentId TEXT PRIMARY KEY,
    ListId INTEGER NOT NULL REFERENCES List(Id),
    LiveBundleGuid TEXT,
    IsLive INTEGER NOT NULL DEFAULT 0,
    IsDeleted INTEGER NOT NULL DEFAULT 0,
    TaskId TEXT,
    CreatedBy TEXT, CreateDate TEXT, UpdateDate TEXT
);

-- A workflow task: the version (BundleGuid) at a step (ListWorkflowId, RoleId), held by a user (AssignedTo) or not.
CREATE TABLE Task (
    Id TEXT PRIMARY KEY,
    ListId INTEGER NOT NULL REFERENCES List(Id),
    ContentId TEXT NOT NULL REFERENCES Content(ContentId),
    BundleGuid TEXT,
    ListWorkflowId INTEGER,
    RoleId TEXT,
    AssignedTo TEXT,
    TaskType INTEGER NOT NULL DEFAULT 2,
    IsRejected INTEGER NOT NULL DEFAULT 0,
    IsTerminated INTEGER NOT NULL DEFAULT 0,
    CreatedBy TEXT, CreateDate TEXT, UpdateDate TEXT
);

-- The files of file columns; a version's column holds "<Id>:<file name>".
CREATE TABLE ListItemFile (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    FileName TEXT NOT NULL,
    Data BLOB NOT NULL
);

-- The modules (plugins) known to the sites, and the roles that may use each on a site.
CREATE TABLE Module (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Alias TEXT NOT NULL UNIQUE,
    Title TEXT
);

CREATE TABLE SiteModuleRole (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    ModuleId INTEGER NOT NULL REFERENCES Module(Id),
    SiteId INTEGER REFERENCES Site(Id),
    RoleId TEXT REFERENCES Role(Id)
);

-- Saved queries: JSON over the lists or SQL with $name$ parameters.
CREATE TABLE DataSource (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    [Key] TEXT NOT NULL,
    Title TEXT NOT NULL,
    Query TEXT,
    DataSourceType INTEGER NOT NULL DEFAULT 0,
    CacheDuraction INTEGER NOT NULL DEFAULT 0,
    StoredProcedureName TEXT,
    CreateDate TEXT,
    CreatedBy TEXT
);

CREATE TABLE DataSourceParameter (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    DataSourceId INTEGER NOT NULL REFERENCES DataSource(Id),
    Name TEXT NOT NULL,
    DataType INTEGER NOT NULL DEFAULT 1,
    DefaultValue TEXT,
    LookupListId INTEGER,
    IsOut INTEGER NOT NULL DEFAULT 0
);
