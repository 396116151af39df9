CREATE TABLE [IL_Idea] ([ID] uniqueidentifier PRIMARY KEY, [Title] nvarchar(200) NOT NULL, [Description] nvarchar(4000) NOT NULL, [Status] nvarchar(50));
CREATE TABLE [IL_IdeaTriggerDate] ([ID] uniqueidentifier PRIMARY KEY, [Idea_ID] uniqueidentifier NOT NULL, [TriggerDate] datetime NOT NULL, [Deactivated] bit NOT NULL);
CREATE TABLE [IL_EnvObject] ([ID] uniqueidentifier PRIMARY KEY, [Weight] float NOT NULL);
CREATE TABLE [IL_IdeaTriggerEnv] ([ID] uniqueidentifier PRIMARY KEY, [Idea_ID] uniqueidentifier NOT NULL, [EnvObj_ID] uniqueidentifier NOT NULL, [Value] float NOT NULL, [Deactivated] bit NOT NULL);
