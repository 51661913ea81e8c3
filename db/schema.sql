-- Tables, stored procedures and scalar functions that the library in src/ calls
-- (see /work/shared/ref/db-contract.md). MariaDB 10.11, database `dbo`.
-- Loaded by db/load.sh into a freshly created `dbo`.
--
-- Conventions
-- * Procedure parameters carry the names the C# code attaches, without '@'. The SQL Server
--   stand-in binds them by name and passes NULL for any parameter a call leaves out, so every
--   procedure reads NULL as "use the default".
-- * Inside a procedure a parameter hides a column of the same name (Title / title), so every
--   column in static SQL is written with its table or alias (m.title).
-- * Flags that the code casts with (bool) (user, client, the FUNC_ results) are BOOLEAN, which
--   the stand-in returns as bit.
-- * Flags of the six tables that undo UPDATEs touch (module, option, option_group, action,
--   notification, notification_category) are ENUM('False','True'). The undo text the code builds
--   (DataHandlerTemplate.AssignUndoableUpdates) writes bools as the strings 'True'/'False',
--   e.g. UPDATE module SET enabled = 'True' WHERE module_id = '5' AND enabled = 'False'.
--   SQL Server converts those strings to bit; MariaDB (strict mode) refuses them for a
--   BOOLEAN column. The code reads these flags only through ToString() + bool.TryParse, and
--   the text 'True'/'False' reads exactly like a bit.
-- * Insert procedures whose caller reads the new key with ExecuteScalar end with
--   SELECT LAST_INSERT_ID();

SET NAMES utf8mb4;

-- ---------------------------------------------------------------------------------------------
-- Tables
-- ---------------------------------------------------------------------------------------------

CREATE TABLE client (
	client_id		BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	name			VARCHAR(255) NOT NULL,
	deleted			BOOLEAN NOT NULL DEFAULT FALSE,
	deactivated		BOOLEAN NOT NULL DEFAULT FALSE
);

-- Read by SP_Access_Attempt; the password check is done in C# against gatekey.
CREATE TABLE user (
	user_id			BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	client_id		BIGINT NOT NULL,
	login			VARCHAR(255) NOT NULL UNIQUE,
	gatekey			VARCHAR(255) NOT NULL,		-- Utilities.Encode(password) under web.config's pass.key
	first_name		VARCHAR(255) NOT NULL DEFAULT '',
	last_name		VARCHAR(255) NOT NULL DEFAULT '',
	admin			BOOLEAN NOT NULL DEFAULT FALSE,
	deleted			BOOLEAN NOT NULL DEFAULT FALSE,
	deactivated		BOOLEAN NOT NULL DEFAULT FALSE,
	does_not_expire	BOOLEAN NOT NULL DEFAULT FALSE,
	expiry_date		DATETIME NOT NULL DEFAULT '9999-12-31 00:00:00',
	FOREIGN KEY (client_id) REFERENCES client (client_id)
);

-- Template module.xml, data/@table-name = "module".
CREATE TABLE module (
	module_id		INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	title			VARCHAR(255) NOT NULL DEFAULT '',
	namespace		VARCHAR(64) NOT NULL UNIQUE,
	description		VARCHAR(1024) NULL,
	page			VARCHAR(255) NOT NULL DEFAULT '',
	priority		INT NOT NULL DEFAULT 0,
	enabled			ENUM('False','True') NOT NULL DEFAULT 'True',
	deleted			ENUM('False','True') NOT NULL DEFAULT 'False'
);

-- Template option.xml, data/@table-name = "[option]" (reserved word; the stand-in turns [x]
-- into `x`). An option is a permission "NAMESPACE:NAME"; visible ones are menu links.
CREATE TABLE `option` (
	option_id		INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	module_id		INT NOT NULL,
	name			VARCHAR(64) NOT NULL,
	title			VARCHAR(255) NOT NULL DEFAULT '',
	description		VARCHAR(1024) NULL,
	page			VARCHAR(255) NOT NULL DEFAULT '',
	data_type		VARCHAR(64) NOT NULL DEFAULT '',
	locator_field	VARCHAR(64) NOT NULL DEFAULT '',
	priority		INT NOT NULL DEFAULT 0,
	visible			ENUM('False','True') NOT NULL DEFAULT 'True',
	UNIQUE (module_id, name),
	FOREIGN KEY (module_id) REFERENCES module (module_id)
);

-- A role. Template role.xml, data/@table-name = "option_group".
CREATE TABLE option_group (
	option_group_id	INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	name			VARCHAR(255) NOT NULL DEFAULT '',
	description		VARCHAR(1024) NULL,
	echelon			INT NOT NULL DEFAULT 0,
	administrative	ENUM('False','True') NOT NULL DEFAULT 'False',
	deleted			ENUM('False','True') NOT NULL DEFAULT 'False'
);

-- The options of a role.
CREATE TABLE option_group_option (
	option_group_id	INT NOT NULL,
	option_id		INT NOT NULL,
	PRIMARY KEY (option_group_id, option_id),
	FOREIGN KEY (option_group_id) REFERENCES option_group (option_group_id) ON DELETE CASCADE,
	FOREIGN KEY (option_id) REFERENCES `option` (option_id) ON DELETE CASCADE
);

-- The roles of a user.
CREATE TABLE user_option_group (
	user_id			BIGINT NOT NULL,
	option_group_id	INT NOT NULL,
	PRIMARY KEY (user_id, option_group_id),
	FOREIGN KEY (user_id) REFERENCES user (user_id) ON DELETE CASCADE,
	FOREIGN KEY (option_group_id) REFERENCES option_group (option_group_id) ON DELETE CASCADE
);

-- Journal actions, keyed by the full string the code posts ("CONFIG:INSERTED_MODULE").
-- Template action.xml, data/@table-name = "action".
CREATE TABLE action (
	action_id		VARCHAR(64) NOT NULL PRIMARY KEY,
	title			VARCHAR(255) NOT NULL DEFAULT '',
	description		VARCHAR(1024) NULL,
	display_color	VARCHAR(16) NOT NULL DEFAULT '#000000',
	deleted			ENUM('False','True') NOT NULL DEFAULT 'False'
);

-- The action journal (SP_Post_Entry), with the undo title and instructions of an entry.
CREATE TABLE user_action (
	user_action_id	BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	user_id			BIGINT NOT NULL,
	client_id		BIGINT NULL,
	affected_user_id	BIGINT NULL,
	action_id		VARCHAR(64) NOT NULL,
	module_id		INT NULL,
	narrative		LONGTEXT NULL,
	remote_ip		VARCHAR(64) NULL,
	user_agent		TEXT NULL,
	undo_title		TEXT NULL,
	undo_actions	LONGTEXT NULL,			-- instructions joined with ';'
	undone			BOOLEAN NOT NULL DEFAULT FALSE,
	undone_at		DATETIME NULL,
	created			DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
	KEY (user_id, undone),
	-- a renamed action (SP_Modify_Action) carries its journal entries along
	FOREIGN KEY (action_id) REFERENCES action (action_id) ON UPDATE CASCADE
);

-- Recently visited items; identities are '' when absent, so the unique key works.
CREATE TABLE user_recent (
	user_id			BIGINT NOT NULL,
	namespace		VARCHAR(64) NOT NULL,
	data_type		VARCHAR(64) NOT NULL,
	identity		VARCHAR(64) NOT NULL DEFAULT '',
	second_identity	VARCHAR(64) NOT NULL DEFAULT '',
	third_identity	VARCHAR(64) NOT NULL DEFAULT '',
	fourth_identity	VARCHAR(64) NOT NULL DEFAULT '',
	narrative		TEXT NULL,
	page			VARCHAR(255) NOT NULL DEFAULT '',
	accessed		DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
	UNIQUE (user_id, namespace, data_type, identity, second_identity, third_identity, fourth_identity)
);

-- Preferences: namespace stored upper case, key lower case (the code does the casing).
CREATE TABLE user_preference (
	user_id			BIGINT NOT NULL,
	namespace		VARCHAR(64) NOT NULL,
	`key`			VARCHAR(128) NOT NULL,
	value			TEXT NULL,
	updated			DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
	PRIMARY KEY (user_id, namespace, `key`)
);

-- Template notificationcategory.xml, data/@table-name = "notification_category".
CREATE TABLE notification_category (
	notification_category_id	INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	title			VARCHAR(255) NOT NULL DEFAULT '',
	administrative	ENUM('False','True') NOT NULL DEFAULT 'False',
	description		VARCHAR(1024) NULL,
	deleted			ENUM('False','True') NOT NULL DEFAULT 'False'
);

-- Template notification.xml, data/@table-name = "notification". No foreign key on the category:
-- the form may post category 0 (no collection is supplied for it) and undo may write it back.
CREATE TABLE notification (
	notification_id	INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	notification_category_id	INT NOT NULL DEFAULT 0,
	identifier		VARCHAR(255) NOT NULL DEFAULT '',
	administrative	ENUM('False','True') NOT NULL DEFAULT 'False',
	title			VARCHAR(255) NOT NULL DEFAULT '',
	description		VARCHAR(1024) NULL,
	deleted			ENUM('False','True') NOT NULL DEFAULT 'False'
);

-- Outgoing mail (SP_Queue_Message); addresses and attachment paths joined with ','.
CREATE TABLE message_queue (
	message_id		BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	originator		VARCHAR(255) NULL,
	subject			TEXT NOT NULL,
	content			LONGTEXT NOT NULL,
	content_type	VARCHAR(64) NOT NULL DEFAULT 'text/plain',
	recipients		TEXT NOT NULL,
	carbon_recipients	TEXT NULL,
	blind_carbon_recipients	TEXT NULL,
	reply_to		VARCHAR(255) NULL,
	attachments		TEXT NULL,
	queued			DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
	sent			DATETIME NULL
);

DELIMITER //

-- ---------------------------------------------------------------------------------------------
-- Helpers (not called by the code)
-- ---------------------------------------------------------------------------------------------

-- BOOLEAN parameter -> the text stored in an ENUM('False','True') flag; NULL stays NULL.
CREATE FUNCTION flag_text(Flag BOOLEAN) RETURNS VARCHAR(5) DETERMINISTIC NO SQL
	RETURN IF(Flag IS NULL, NULL, IF(Flag, 'True', 'False'))//

-- One OrderBy{n}BitFlag -> 'column ASC|DESC', or NULL for no/unknown flag.
-- Flag = 2^i (+128 for DESC, orderby.bit.length = 8); column i of SortColumns, a fixed
-- comma-separated list written in the calling procedure (never input).
CREATE FUNCTION list_order_term(Flag INT, SortColumns VARCHAR(255)) RETURNS VARCHAR(80)
	DETERMINISTIC NO SQL
BEGIN
	DECLARE column_bits INT;
	DECLARE column_index INT;

	IF Flag IS NULL OR Flag <= 0 THEN
		RETURN NULL;
	END IF;

	SET column_bits = Flag & 127;
	-- exactly one column bit must be set
	IF column_bits = 0 OR (column_bits & (column_bits - 1)) <> 0 THEN
		RETURN NULL;
	END IF;

	SET column_index = ROUND(LOG2(column_bits));
	IF column_index > LENGTH(SortColumns) - LENGTH(REPLACE(SortColumns, ',', '')) THEN
		RETURN NULL;
	END IF;

	RETURN CONCAT(SUBSTRING_INDEX(SUBSTRING_INDEX(SortColumns, ',', column_index + 1), ',', -1),
		IF(Flag & 128, ' DESC', ' ASC'));
END//

-- Shared body of the four SP_Acquire_Paginated_*_List procedures.
-- ListSource: fixed derived table whose columns are the list's datums.
-- ListFilter: fixed condition that reads the filter values from @flt_* user variables.
-- Counts the rows, clamps PageIndex to [1, last page], returns one result set (the page).
-- ItemsPerPage 0/NULL returns every row on page 1.
CREATE PROCEDURE list_page(
	IN ListSource TEXT,
	IN ListFilter TEXT,
	IN SortColumns VARCHAR(255),
	IN TieBreaker VARCHAR(64),
	IN OrderBy1 INT, IN OrderBy2 INT, IN OrderBy3 INT, IN OrderBy4 INT,
	IN OrderBy5 INT, IN OrderBy6 INT, IN OrderBy7 INT,
	INOUT PageIndex BIGINT,
	IN ItemsPerPage BIGINT,
	OUT RecordCount BIGINT)
BEGIN
	SET @list_sql = CONCAT('SELECT COUNT(*) INTO @list_count FROM ', ListSource, ' WHERE ', ListFilter);
	PREPARE list_stmt FROM @list_sql;
	EXECUTE list_stmt;
	DEALLOCATE PREPARE list_stmt;
	SET RecordCount = @list_count;

	SET @list_limit = IF(COALESCE(ItemsPerPage, 0) > 0, ItemsPerPage, GREATEST(RecordCount, 1));
	SET PageIndex = LEAST(GREATEST(COALESCE(PageIndex, 1), 1), GREATEST(CEIL(RecordCount / @list_limit), 1));
	SET @list_offset = (PageIndex - 1) * @list_limit;

	SET @list_sql = CONCAT('SELECT * FROM ', ListSource, ' WHERE ', ListFilter, ' ORDER BY ',
		CONCAT_WS(', ',
			list_order_term(OrderBy1, SortColumns), list_order_term(OrderBy2, SortColumns),
			list_order_term(OrderBy3, SortColumns), list_order_term(OrderBy4, SortColumns),
			list_order_term(OrderBy5, SortColumns), list_order_term(OrderBy6, SortColumns),
			list_order_term(OrderBy7, SortColumns), TieBreaker),
		' LIMIT ?, ?');
	PREPARE list_stmt FROM @list_sql;
	EXECUTE list_stmt USING @list_offset, @list_limit;
	DEALLOCATE PREPARE list_stmt;
END//

-- ---------------------------------------------------------------------------------------------
-- Scalar functions (SELECT [dbo].FUNC_...(@...))
-- ---------------------------------------------------------------------------------------------

-- True when no other module has this namespace.
CREATE FUNCTION FUNC_Is_Namespace_Unique(ModuleId INT, Namespace VARCHAR(255)) RETURNS BOOLEAN
	READS SQL DATA
	RETURN NOT EXISTS (SELECT 1 FROM module m
		WHERE m.namespace = Namespace AND m.module_id <> COALESCE(ModuleId, 0))//

-- True when no other option of the module has this name.
CREATE FUNCTION FUNC_Is_Option_Name_Unique(OptionId INT, ModuleId INT, Name VARCHAR(255)) RETURNS BOOLEAN
	READS SQL DATA
	RETURN NOT EXISTS (SELECT 1 FROM `option` o
		WHERE o.module_id = ModuleId AND o.name = Name AND o.option_id <> COALESCE(OptionId, 0))//

-- True when ActionId is the action's own (unchanged) key or no action has it yet.
CREATE FUNCTION FUNC_Is_Action_Unique(AnOriginalActionId VARCHAR(64), ActionId VARCHAR(64)) RETURNS BOOLEAN
	READS SQL DATA
	RETURN CASE
		WHEN ActionId IS NULL OR ActionId = '' THEN FALSE
		WHEN ActionId = COALESCE(AnOriginalActionId, '') THEN TRUE
		ELSE NOT EXISTS (SELECT 1 FROM action a WHERE a.action_id = ActionId)
	END//

-- module_id of a namespace (CONFIG, SYSTEM, USER, ...), NULL when unknown.
CREATE FUNCTION FUNC_Acquire_Module_Id_From_Namespace(ANamespace VARCHAR(255)) RETURNS INT
	READS SQL DATA
	RETURN (SELECT m.module_id FROM module m WHERE m.namespace = ANamespace LIMIT 1)//

-- ---------------------------------------------------------------------------------------------
-- Sign-in, permissions, recents, undoables
-- ---------------------------------------------------------------------------------------------

-- One row for the login; AccessAdapter.Join checks the flags, expiry and gatekey itself.
CREATE PROCEDURE SP_Access_Attempt(AccessName VARCHAR(255))
BEGIN
	SELECT u.user_id, u.client_id, u.gatekey, u.first_name, u.last_name, c.name AS client_name,
		u.admin, u.deleted, c.deleted AS client_deleted, u.deactivated,
		c.deactivated AS client_deactivated, u.does_not_expire, u.expiry_date
	FROM user u
	JOIN client c ON c.client_id = u.client_id
	WHERE u.login = AccessName;
END//

-- One row per (module, option) the user holds through a live role, grouped by module.
CREATE PROCEDURE SP_Acquire_User_Options(UserId BIGINT)
BEGIN
	SELECT DISTINCT m.module_id, m.namespace, m.priority AS modulepriority, m.page AS modulepage,
		m.title AS moduletitle, m.description,
		o.option_id, o.name, o.data_type, o.locator_field, o.priority AS optionpriority, o.page,
		o.visible, o.title AS optiontitle, o.description AS optiondescription
	FROM user u
	JOIN user_option_group ug ON ug.user_id = u.user_id
	JOIN option_group g ON g.option_group_id = ug.option_group_id AND g.deleted = 'False'
	JOIN option_group_option go ON go.option_group_id = g.option_group_id
	JOIN `option` o ON o.option_id = go.option_id
	JOIN module m ON m.module_id = o.module_id AND m.enabled = 'True' AND m.deleted = 'False'
	WHERE u.user_id = UserId AND u.deleted = FALSE AND u.deactivated = FALSE
	ORDER BY modulepriority, module_id, optionpriority, name;
END//

-- The user's ten latest recents in one module.
CREATE PROCEDURE SP_Acquire_User_Recents(UserId BIGINT, Namespace VARCHAR(64))
BEGIN
	SELECT r.accessed, r.data_type, r.page, r.identity, r.second_identity, r.third_identity,
		r.fourth_identity, r.narrative
	FROM user_recent r
	WHERE r.user_id = UserId AND r.namespace = Namespace
	ORDER BY r.accessed DESC
	LIMIT 10;
END//

-- The user's ten latest journal entries that carry undo instructions and are not undone yet,
-- shaped as options of the UNDO module: option_id = user_action_id, name = UNDO_{id},
-- data_type = the id as text (the permissions document holds Encode(data_type) as
-- @encoded-type, the value the undo page expects in its request.params.identity parameter),
-- page = the UNDO module's page.
CREATE PROCEDURE SP_Acquire_User_Undoables(UserId BIGINT)
BEGIN
	SELECT a.user_action_id AS option_id,
		CONCAT('UNDO_', a.user_action_id) AS name,
		CAST(a.user_action_id AS CHAR) AS data_type,
		'user_action_id' AS locator_field,
		0 AS optionpriority,
		COALESCE((SELECT m.page FROM module m WHERE m.namespace = 'UNDO'), '') AS page,
		'True' AS visible,
		a.undo_title AS optiontitle,
		CONCAT(COALESCE(NULLIF(act.title, ''), a.action_id), ', ', DATE_FORMAT(a.created, '%Y-%m-%d %H:%i')) AS optiondescription
	FROM user_action a
	LEFT JOIN action act ON act.action_id = a.action_id
	WHERE a.user_id = UserId AND a.undone = FALSE AND COALESCE(a.undo_actions, '') <> ''
	ORDER BY a.user_action_id DESC
	LIMIT 10;
END//

-- ---------------------------------------------------------------------------------------------
-- Preferences
-- ---------------------------------------------------------------------------------------------

-- The parameter is user_id (as the code names it); p.user_id is the column.
-- 'default.sort' rows are left out: DefaultSortAdapter casts that preference to a type it
-- can never have and the list constructor would throw.
CREATE PROCEDURE SP_Acquire_User_Preferences(user_id BIGINT)
BEGIN
	SELECT p.namespace, p.`key`, p.value, p.updated
	FROM user_preference p
	WHERE p.user_id = user_id AND p.namespace <> '' AND p.`key` <> 'default.sort'
	ORDER BY p.namespace, p.`key`;
END//

CREATE PROCEDURE SP_Assign_User_Preference(UserId BIGINT, Namespace VARCHAR(64), `Key` VARCHAR(128), Value TEXT)
BEGIN
	INSERT INTO user_preference (user_id, namespace, `key`, value, updated)
	VALUES (UserId, Namespace, `Key`, Value, NOW())
	ON DUPLICATE KEY UPDATE user_preference.value = Value, user_preference.updated = NOW();
END//

CREATE PROCEDURE SP_Discard_User_Preference(UserId BIGINT, Namespace VARCHAR(64), `Key` VARCHAR(128))
BEGIN
	DELETE FROM user_preference
	WHERE user_preference.user_id = UserId AND user_preference.namespace = Namespace
		AND user_preference.`key` = `Key`;
END//

-- Namespace NULL = every namespace of the user.
CREATE PROCEDURE SP_Reset_User_Preferences(UserId BIGINT, Namespace VARCHAR(64))
BEGIN
	DELETE FROM user_preference
	WHERE user_preference.user_id = UserId
		AND (Namespace IS NULL OR user_preference.namespace = Namespace);
END//

-- ---------------------------------------------------------------------------------------------
-- Action journal and undo
-- ---------------------------------------------------------------------------------------------

-- ActionId is the full "NAMESPACE:ACTION" string. An action id missing from `action` is added
-- (titled with its id) so that no journal entry is lost.
CREATE PROCEDURE SP_Post_Entry(
	UserId BIGINT,
	ActionId VARCHAR(64),
	ModuleId INT,
	Narrative LONGTEXT,
	RemoteIP VARCHAR(64),
	UserAgent TEXT,
	ClientId BIGINT,
	AffectedUserId BIGINT,
	UndoTitle TEXT,
	UndoInstructions LONGTEXT)
BEGIN
	IF NOT EXISTS (SELECT 1 FROM action a WHERE a.action_id = ActionId) THEN
		INSERT INTO action (action_id, title) VALUES (ActionId, ActionId);
	END IF;

	INSERT INTO user_action (user_id, client_id, affected_user_id, action_id, module_id,
		narrative, remote_ip, user_agent, undo_title, undo_actions)
	VALUES (UserId, ClientId, AffectedUserId, ActionId, ModuleId,
		Narrative, RemoteIP, UserAgent, NULLIF(UndoTitle, ''), NULLIF(UndoInstructions, ''));
END//

CREATE PROCEDURE SP_Acquire_Undo_Action(UserActionId BIGINT, UserId BIGINT)
BEGIN
	SELECT a.undo_title, a.undo_actions
	FROM user_action a
	WHERE a.user_action_id = UserActionId AND a.user_id = UserId AND a.undone = FALSE
		AND COALESCE(a.undo_actions, '') <> '';
END//

CREATE PROCEDURE SP_Mark_Action_Undone(UserActionId BIGINT, UserId BIGINT)
BEGIN
	UPDATE user_action a SET a.undone = TRUE, a.undone_at = NOW()
	WHERE a.user_action_id = UserActionId AND a.user_id = UserId;
END//

-- ---------------------------------------------------------------------------------------------
-- Recently visited items
-- ---------------------------------------------------------------------------------------------

-- One row per user + namespace + type + identities; a repeat visit refreshes it.
CREATE PROCEDURE SP_Post_Recent(
	UserId BIGINT,
	Namespace VARCHAR(64),
	Narrative TEXT,
	DataType VARCHAR(64),
	Page VARCHAR(255),
	Identity VARCHAR(64),
	SecondIdentity VARCHAR(64),
	ThirdIdentity VARCHAR(64),
	FourthIdentity VARCHAR(64))
BEGIN
	INSERT INTO user_recent (user_id, namespace, data_type, identity, second_identity,
		third_identity, fourth_identity, narrative, page, accessed)
	VALUES (UserId, Namespace, DataType, COALESCE(Identity, ''), COALESCE(SecondIdentity, ''),
		COALESCE(ThirdIdentity, ''), COALESCE(FourthIdentity, ''), Narrative, COALESCE(Page, ''), NOW())
	ON DUPLICATE KEY UPDATE user_recent.narrative = Narrative, user_recent.page = COALESCE(Page, ''),
		user_recent.accessed = NOW();
END//

-- The user's own recents of the item.
CREATE PROCEDURE SP_Discard_Recent(
	UserId BIGINT,
	Namespace VARCHAR(64),
	DataType VARCHAR(64),
	Identity VARCHAR(64),
	SecondIdentity VARCHAR(64),
	ThirdIdentity VARCHAR(64),
	FourthIdentity VARCHAR(64))
BEGIN
	DELETE FROM user_recent
	WHERE user_recent.user_id = UserId
		AND user_recent.namespace = Namespace AND user_recent.data_type = DataType
		AND user_recent.identity = COALESCE(Identity, '')
		AND user_recent.second_identity = COALESCE(SecondIdentity, '')
		AND user_recent.third_identity = COALESCE(ThirdIdentity, '')
		AND user_recent.fourth_identity = COALESCE(FourthIdentity, '');
END//

-- ---------------------------------------------------------------------------------------------
-- Modules
-- ---------------------------------------------------------------------------------------------

CREATE PROCEDURE SP_Insert_Module(
	Title VARCHAR(255), Namespace VARCHAR(64), Description VARCHAR(1024), Page VARCHAR(255),
	Priority INT, Enabled BOOLEAN)
BEGIN
	INSERT INTO module (title, namespace, description, page, priority, enabled)
	VALUES (COALESCE(Title, ''), Namespace, NULLIF(Description, ''), COALESCE(Page, ''),
		COALESCE(Priority, 0), COALESCE(flag_text(Enabled), 'True'));
	SELECT LAST_INSERT_ID();
END//

-- A NULL (or left out) value keeps the stored one; Description is sent only when non-empty.
CREATE PROCEDURE SP_Modify_Module(
	ModuleId INT, Title VARCHAR(255), Namespace VARCHAR(64), Description VARCHAR(1024),
	Page VARCHAR(255), Priority INT, Enabled BOOLEAN)
BEGIN
	UPDATE module m SET
		m.title = COALESCE(Title, m.title),
		m.namespace = COALESCE(Namespace, m.namespace),
		m.description = COALESCE(NULLIF(Description, ''), m.description),
		m.page = COALESCE(Page, m.page),
		m.priority = COALESCE(Priority, m.priority),
		m.enabled = COALESCE(flag_text(Enabled), m.enabled)
	WHERE m.module_id = ModuleId;
END//

CREATE PROCEDURE SP_Acquire_Module(ModuleId INT)
BEGIN
	SELECT m.module_id, m.title, m.namespace, m.description, m.page, m.priority, m.enabled, m.deleted
	FROM module m
	WHERE m.module_id = ModuleId;
END//

CREATE PROCEDURE SP_Discard_Module(ModuleId INT)
BEGIN
	UPDATE module m SET m.deleted = 'True' WHERE m.module_id = ModuleId;
END//

-- Undo text: CALL SP_Restore_Discarded_Module('5')
CREATE PROCEDURE SP_Restore_Discarded_Module(ModuleId INT)
BEGIN
	UPDATE module m SET m.deleted = 'False' WHERE m.module_id = ModuleId;
END//

CREATE PROCEDURE SP_Acquire_Module_Meta_Data(ModuleId INT)
BEGIN
	SELECT m.module_id, m.title, m.namespace, m.description, m.page
	FROM module m
	WHERE m.module_id = ModuleId;
END//

CREATE PROCEDURE SP_View_Module_Collection()
BEGIN
	SELECT m.title AS narrative, m.module_id AS value
	FROM module m
	WHERE m.deleted = 'False'
	ORDER BY m.title;
END//

-- Columnable datums of module.xml, in template order (OrderBy bit 0, 1, ...):
--   title, namespace, page, priority, enabled
-- Discarded modules are listed only when the Deleted filter asks for them.
CREATE PROCEDURE SP_Acquire_Paginated_Module_List(
	ModuleId INT, Title VARCHAR(255), Namespace VARCHAR(255), Description VARCHAR(1024),
	Page VARCHAR(255), Priority INT, Enabled BOOLEAN, Deleted BOOLEAN,
	INOUT PageIndex BIGINT, ItemsPerPage BIGINT, OUT RecordCount BIGINT,
	OrderBy1BitFlag INT, OrderBy2BitFlag INT, OrderBy3BitFlag INT, OrderBy4BitFlag INT,
	OrderBy5BitFlag INT, OrderBy6BitFlag INT, OrderBy7BitFlag INT)
BEGIN
	SET @flt_module_id = ModuleId, @flt_title = Title, @flt_namespace = Namespace,
		@flt_description = Description, @flt_page = Page, @flt_priority = Priority,
		@flt_enabled = flag_text(Enabled), @flt_deleted = COALESCE(flag_text(Deleted), 'False');

	CALL list_page(
		'(SELECT module_id, title, namespace, description, page, priority, enabled, deleted FROM module) AS list',
		'(@flt_module_id IS NULL OR module_id = @flt_module_id)
		AND (@flt_title IS NULL OR title LIKE @flt_title)
		AND (@flt_namespace IS NULL OR namespace LIKE @flt_namespace)
		AND (@flt_description IS NULL OR description LIKE @flt_description)
		AND (@flt_page IS NULL OR page LIKE @flt_page)
		AND (@flt_priority IS NULL OR priority = @flt_priority)
		AND (@flt_enabled IS NULL OR enabled = @flt_enabled)
		AND deleted = @flt_deleted',
		'title,namespace,page,priority,enabled', 'module_id',
		OrderBy1BitFlag, OrderBy2BitFlag, OrderBy3BitFlag, OrderBy4BitFlag,
		OrderBy5BitFlag, OrderBy6BitFlag, OrderBy7BitFlag,
		PageIndex, ItemsPerPage, RecordCount);
END//

-- ---------------------------------------------------------------------------------------------
-- Options
-- ---------------------------------------------------------------------------------------------

CREATE PROCEDURE SP_Insert_Option(
	ModuleId INT, Name VARCHAR(64), Title VARCHAR(255), Description VARCHAR(1024),
	Page VARCHAR(255), DataType VARCHAR(64), LocatorField VARCHAR(64), Priority INT, Visible BOOLEAN)
BEGIN
	INSERT INTO `option` (module_id, name, title, description, page, data_type, locator_field,
		priority, visible)
	VALUES (ModuleId, Name, COALESCE(Title, ''), NULLIF(Description, ''), COALESCE(Page, ''),
		COALESCE(DataType, ''), COALESCE(LocatorField, ''), COALESCE(Priority, 0),
		COALESCE(flag_text(Visible), 'True'));
	SELECT LAST_INSERT_ID();
END//

CREATE PROCEDURE SP_Modify_Option(
	OptionId INT, ModuleId INT, Name VARCHAR(64), Title VARCHAR(255), Description VARCHAR(1024),
	Page VARCHAR(255), DataType VARCHAR(64), LocatorField VARCHAR(64), Priority INT, Visible BOOLEAN)
BEGIN
	UPDATE `option` o SET
		o.module_id = COALESCE(NULLIF(ModuleId, 0), o.module_id),
		o.name = COALESCE(Name, o.name),
		o.title = COALESCE(Title, o.title),
		o.description = COALESCE(NULLIF(Description, ''), o.description),
		o.page = COALESCE(Page, o.page),
		o.data_type = COALESCE(DataType, o.data_type),
		o.locator_field = COALESCE(LocatorField, o.locator_field),
		o.priority = COALESCE(Priority, o.priority),
		o.visible = COALESCE(flag_text(Visible), o.visible)
	WHERE o.option_id = OptionId;
END//

-- module = the owning module's title (display text).
CREATE PROCEDURE SP_Acquire_Option(OptionId INT)
BEGIN
	SELECT o.option_id, o.module_id, o.name, m.title AS module, o.title, o.description, o.page,
		o.data_type, o.locator_field, o.priority, o.visible
	FROM `option` o
	JOIN module m ON m.module_id = o.module_id
	WHERE o.option_id = OptionId;
END//

-- Options have no restore procedure (the code records no undo), so discarding deletes the row
-- and its role assignments.
CREATE PROCEDURE SP_Discard_Option(OptionId INT)
BEGIN
	DELETE FROM `option` WHERE `option`.option_id = OptionId;
END//

-- Rows grouped by module (a header item is emitted whenever `module` changes).
CREATE PROCEDURE SP_View_Option_Collection()
BEGIN
	SELECT m.title AS module, o.title AS narrative, o.option_id AS value
	FROM `option` o
	JOIN module m ON m.module_id = o.module_id
	WHERE m.deleted = 'False'
	ORDER BY m.priority, m.module_id, o.priority, o.title;
END//

-- Columnable datums of option.xml, in template order (OrderBy bit 0, 1, ...):
--   name, title, module, page, data_type, priority, visible
-- ModuleId is also sent by OptionList itself when the list is for one module.
CREATE PROCEDURE SP_Acquire_Paginated_Option_List(
	OptionId INT, ModuleId INT, Name VARCHAR(255), Module VARCHAR(255), Title VARCHAR(255),
	Description VARCHAR(1024), Page VARCHAR(255), DataType VARCHAR(255), LocatorField VARCHAR(255),
	Priority INT, Visible BOOLEAN,
	INOUT PageIndex BIGINT, ItemsPerPage BIGINT, OUT RecordCount BIGINT,
	OrderBy1BitFlag INT, OrderBy2BitFlag INT, OrderBy3BitFlag INT, OrderBy4BitFlag INT,
	OrderBy5BitFlag INT, OrderBy6BitFlag INT, OrderBy7BitFlag INT)
BEGIN
	SET @flt_option_id = OptionId, @flt_module_id = NULLIF(ModuleId, 0), @flt_name = Name,
		@flt_module = Module, @flt_title = Title, @flt_description = Description, @flt_page = Page,
		@flt_data_type = DataType, @flt_locator_field = LocatorField, @flt_priority = Priority,
		@flt_visible = flag_text(Visible);

	CALL list_page(
		'(SELECT o.option_id, o.module_id, o.name, m.title AS module, o.title, o.description, o.page,
			o.data_type, o.locator_field, o.priority, o.visible
		FROM `option` o JOIN module m ON m.module_id = o.module_id) AS list',
		'(@flt_option_id IS NULL OR option_id = @flt_option_id)
		AND (@flt_module_id IS NULL OR module_id = @flt_module_id)
		AND (@flt_name IS NULL OR name LIKE @flt_name)
		AND (@flt_module IS NULL OR module LIKE @flt_module)
		AND (@flt_title IS NULL OR title LIKE @flt_title)
		AND (@flt_description IS NULL OR description LIKE @flt_description)
		AND (@flt_page IS NULL OR page LIKE @flt_page)
		AND (@flt_data_type IS NULL OR data_type LIKE @flt_data_type)
		AND (@flt_locator_field IS NULL OR locator_field LIKE @flt_locator_field)
		AND (@flt_priority IS NULL OR priority = @flt_priority)
		AND (@flt_visible IS NULL OR visible = @flt_visible)',
		'name,title,module,page,data_type,priority,visible', 'option_id',
		OrderBy1BitFlag, OrderBy2BitFlag, OrderBy3BitFlag, OrderBy4BitFlag,
		OrderBy5BitFlag, OrderBy6BitFlag, OrderBy7BitFlag,
		PageIndex, ItemsPerPage, RecordCount);
END//

-- ---------------------------------------------------------------------------------------------
-- Roles (option groups)
-- ---------------------------------------------------------------------------------------------

CREATE PROCEDURE SP_Insert_Role(Name VARCHAR(255), Description VARCHAR(1024), Echelon INT, Administrative BOOLEAN)
BEGIN
	INSERT INTO option_group (name, description, echelon, administrative)
	VALUES (COALESCE(Name, ''), NULLIF(Description, ''), COALESCE(Echelon, 0),
		COALESCE(flag_text(Administrative), 'False'));
	SELECT LAST_INSERT_ID();
END//

CREATE PROCEDURE SP_Modify_Role(OptionGroupId INT, Name VARCHAR(255), Description VARCHAR(1024), Echelon INT, Administrative BOOLEAN)
BEGIN
	UPDATE option_group g SET
		g.name = COALESCE(Name, g.name),
		g.description = COALESCE(NULLIF(Description, ''), g.description),
		g.echelon = COALESCE(Echelon, g.echelon),
		g.administrative = COALESCE(flag_text(Administrative), g.administrative)
	WHERE g.option_group_id = OptionGroupId;
END//

CREATE PROCEDURE SP_Clear_Role_Options(OptionGroupId INT)
BEGIN
	DELETE FROM option_group_option WHERE option_group_option.option_group_id = OptionGroupId;
END//

CREATE PROCEDURE SP_Insert_Role_Option(OptionGroupId INT, OptionId INT)
BEGIN
	-- an option posted twice is kept once
	INSERT INTO option_group_option (option_group_id, option_id) VALUES (OptionGroupId, OptionId)
	ON DUPLICATE KEY UPDATE option_group_option.option_id = OptionId;
END//

CREATE PROCEDURE SP_Acquire_Role(OptionGroupId INT)
BEGIN
	SELECT g.option_group_id, g.name, g.description, g.echelon, g.administrative, g.deleted
	FROM option_group g
	WHERE g.option_group_id = OptionGroupId;
END//

CREATE PROCEDURE SP_Discard_Role(OptionGroupId INT)
BEGIN
	UPDATE option_group g SET g.deleted = 'True' WHERE g.option_group_id = OptionGroupId;
END//

-- Undo text: CALL SP_Restore_Discarded_Role('3')
CREATE PROCEDURE SP_Restore_Discarded_Role(OptionGroupId INT)
BEGIN
	UPDATE option_group g SET g.deleted = 'False' WHERE g.option_group_id = OptionGroupId;
END//

CREATE PROCEDURE SP_View_Role_Collection()
BEGIN
	SELECT g.name AS narrative, g.option_group_id AS value
	FROM option_group g
	WHERE g.deleted = 'False'
	ORDER BY g.echelon, g.name;
END//

-- The options assigned to a role (same values as SP_View_Option_Collection).
CREATE PROCEDURE SP_View_Role_Options_Collection(RoleId INT)
BEGIN
	SELECT o.title AS narrative, o.option_id AS value
	FROM option_group_option go
	JOIN `option` o ON o.option_id = go.option_id
	WHERE go.option_group_id = RoleId
	ORDER BY o.module_id, o.priority, o.title;
END//

-- The roles of a user.
CREATE PROCEDURE SP_View_User_Role_Collection(UserId BIGINT)
BEGIN
	SELECT g.name AS narrative, g.option_group_id AS value
	FROM user_option_group ug
	JOIN option_group g ON g.option_group_id = ug.option_group_id
	WHERE ug.user_id = UserId AND g.deleted = 'False'
	ORDER BY g.echelon, g.name;
END//

-- Columnable datums of role.xml, in template order (OrderBy bit 0, 1, ...):
--   name, description, echelon, administrative
-- Discarded roles are listed only when the Deleted filter asks for them.
CREATE PROCEDURE SP_Acquire_Paginated_Role_List(
	OptionGroupId INT, Name VARCHAR(255), Description VARCHAR(1024), Echelon INT,
	Administrative BOOLEAN, Deleted BOOLEAN,
	INOUT PageIndex BIGINT, ItemsPerPage BIGINT, OUT RecordCount BIGINT,
	OrderBy1BitFlag INT, OrderBy2BitFlag INT, OrderBy3BitFlag INT, OrderBy4BitFlag INT,
	OrderBy5BitFlag INT, OrderBy6BitFlag INT, OrderBy7BitFlag INT)
BEGIN
	SET @flt_option_group_id = OptionGroupId, @flt_name = Name, @flt_description = Description,
		@flt_echelon = Echelon, @flt_administrative = flag_text(Administrative),
		@flt_deleted = COALESCE(flag_text(Deleted), 'False');

	CALL list_page(
		'(SELECT option_group_id, name, description, echelon, administrative, deleted FROM option_group) AS list',
		'(@flt_option_group_id IS NULL OR option_group_id = @flt_option_group_id)
		AND (@flt_name IS NULL OR name LIKE @flt_name)
		AND (@flt_description IS NULL OR description LIKE @flt_description)
		AND (@flt_echelon IS NULL OR echelon = @flt_echelon)
		AND (@flt_administrative IS NULL OR administrative = @flt_administrative)
		AND deleted = @flt_deleted',
		'name,description,echelon,administrative', 'option_group_id',
		OrderBy1BitFlag, OrderBy2BitFlag, OrderBy3BitFlag, OrderBy4BitFlag,
		OrderBy5BitFlag, OrderBy6BitFlag, OrderBy7BitFlag,
		PageIndex, ItemsPerPage, RecordCount);
END//

-- ---------------------------------------------------------------------------------------------
-- Actions
-- ---------------------------------------------------------------------------------------------

-- The key is supplied by the caller; nothing is returned.
CREATE PROCEDURE SP_Insert_Action(ActionId VARCHAR(64), Title VARCHAR(255), Description VARCHAR(1024), DisplayColor VARCHAR(16))
BEGIN
	INSERT INTO action (action_id, title, description, display_color)
	VALUES (ActionId, COALESCE(Title, ''), NULLIF(Description, ''),
		COALESCE(NULLIF(DisplayColor, ''), '#000000'));
END//

-- UnpackedActionId locates the row, ActionId is the (possibly renamed) key; journal entries
-- follow a rename through the foreign key.
CREATE PROCEDURE SP_Modify_Action(UnpackedActionId VARCHAR(64), ActionId VARCHAR(64), Title VARCHAR(255), Description VARCHAR(1024), DisplayColor VARCHAR(16))
BEGIN
	UPDATE action a SET
		a.action_id = COALESCE(NULLIF(ActionId, ''), a.action_id),
		a.title = COALESCE(Title, a.title),
		a.description = COALESCE(NULLIF(Description, ''), a.description),
		a.display_color = COALESCE(NULLIF(DisplayColor, ''), a.display_color)
	WHERE a.action_id = UnpackedActionId;
END//

-- unpacked_action_id (= action_id) tells Action that the row exists (modify, not insert).
CREATE PROCEDURE SP_Acquire_Action(ActionId VARCHAR(64))
BEGIN
	SELECT a.action_id, a.action_id AS unpacked_action_id, a.title, a.description,
		a.display_color, a.deleted
	FROM action a
	WHERE a.action_id = ActionId;
END//

CREATE PROCEDURE SP_Discard_Action(ActionId VARCHAR(64))
BEGIN
	UPDATE action a SET a.deleted = 'True' WHERE a.action_id = ActionId;
END//

-- Undo text: CALL SP_Restore_Discarded_Action('CONFIG:SOMETHING')
CREATE PROCEDURE SP_Restore_Discarded_Action(ActionId VARCHAR(64))
BEGIN
	UPDATE action a SET a.deleted = 'False' WHERE a.action_id = ActionId;
END//

CREATE PROCEDURE SP_View_Action_Collection()
BEGIN
	SELECT a.title AS narrative, a.action_id AS value, CONCAT('color: ', a.display_color, ';') AS style
	FROM action a
	WHERE a.deleted = 'False'
	ORDER BY a.action_id;
END//

-- Columnable datums of action.xml, in template order (OrderBy bit 0, 1, ...):
--   action_id, title, description
-- Discarded actions are listed only when the Deleted filter asks for them.
CREATE PROCEDURE SP_Acquire_Paginated_Action_List(
	ActionId VARCHAR(255), UnpackedActionId VARCHAR(255), Title VARCHAR(255),
	Description VARCHAR(1024), DisplayColor VARCHAR(255), Deleted BOOLEAN,
	INOUT PageIndex BIGINT, ItemsPerPage BIGINT, OUT RecordCount BIGINT,
	OrderBy1BitFlag INT, OrderBy2BitFlag INT, OrderBy3BitFlag INT, OrderBy4BitFlag INT,
	OrderBy5BitFlag INT, OrderBy6BitFlag INT, OrderBy7BitFlag INT)
BEGIN
	SET @flt_action_id = ActionId, @flt_unpacked_action_id = UnpackedActionId, @flt_title = Title,
		@flt_description = Description, @flt_display_color = DisplayColor,
		@flt_deleted = COALESCE(flag_text(Deleted), 'False');

	CALL list_page(
		'(SELECT action_id, title, description, display_color, deleted FROM action) AS list',
		'(@flt_action_id IS NULL OR action_id LIKE @flt_action_id)
		AND (@flt_unpacked_action_id IS NULL OR action_id LIKE @flt_unpacked_action_id)
		AND (@flt_title IS NULL OR title LIKE @flt_title)
		AND (@flt_description IS NULL OR description LIKE @flt_description)
		AND (@flt_display_color IS NULL OR display_color LIKE @flt_display_color)
		AND deleted = @flt_deleted',
		'action_id,title,description', 'action_id',
		OrderBy1BitFlag, OrderBy2BitFlag, OrderBy3BitFlag, OrderBy4BitFlag,
		OrderBy5BitFlag, OrderBy6BitFlag, OrderBy7BitFlag,
		PageIndex, ItemsPerPage, RecordCount);
END//

-- ---------------------------------------------------------------------------------------------
-- Notifications
-- ---------------------------------------------------------------------------------------------

CREATE PROCEDURE SP_Insert_Notification(NotificationCategoryId INT, Identifier VARCHAR(255), Title VARCHAR(255), Description VARCHAR(1024))
BEGIN
	INSERT INTO notification (notification_category_id, identifier, title, description)
	VALUES (COALESCE(NotificationCategoryId, 0), COALESCE(Identifier, ''), COALESCE(Title, ''),
		NULLIF(Description, ''));
	SELECT LAST_INSERT_ID();
END//

CREATE PROCEDURE SP_Modify_Notification(NotificationId INT, NotificationCategoryId INT, Identifier VARCHAR(255), Title VARCHAR(255), Description VARCHAR(1024))
BEGIN
	UPDATE notification n SET
		n.notification_category_id = COALESCE(NotificationCategoryId, n.notification_category_id),
		n.identifier = COALESCE(Identifier, n.identifier),
		n.title = COALESCE(Title, n.title),
		n.description = COALESCE(NULLIF(Description, ''), n.description)
	WHERE n.notification_id = NotificationId;
END//

-- category = the category's title (display text).
CREATE PROCEDURE SP_Acquire_Notification(NotificationId INT)
BEGIN
	SELECT n.notification_id, n.notification_category_id, n.identifier, c.title AS category,
		n.administrative, n.title, n.description, n.deleted
	FROM notification n
	LEFT JOIN notification_category c ON c.notification_category_id = n.notification_category_id
	WHERE n.notification_id = NotificationId;
END//

CREATE PROCEDURE SP_Discard_Notification(NotificationId INT)
BEGIN
	UPDATE notification n SET n.deleted = 'True' WHERE n.notification_id = NotificationId;
END//

-- Undo text: CALL SP_Restore_Discarded_Notification('2')
CREATE PROCEDURE SP_Restore_Discarded_Notification(NotificationId INT)
BEGIN
	UPDATE notification n SET n.deleted = 'False' WHERE n.notification_id = NotificationId;
END//

-- ---------------------------------------------------------------------------------------------
-- Notification categories
-- ---------------------------------------------------------------------------------------------

CREATE PROCEDURE SP_Insert_Notification_Category(Title VARCHAR(255), Administrative BOOLEAN, Description VARCHAR(1024))
BEGIN
	INSERT INTO notification_category (title, administrative, description)
	VALUES (COALESCE(Title, ''), COALESCE(flag_text(Administrative), 'False'), NULLIF(Description, ''));
	SELECT LAST_INSERT_ID();
END//

CREATE PROCEDURE SP_Modify_Notification_Category(NotificationCategoryId INT, Title VARCHAR(255), Administrative BOOLEAN, Description VARCHAR(1024))
BEGIN
	UPDATE notification_category c SET
		c.title = COALESCE(Title, c.title),
		c.administrative = COALESCE(flag_text(Administrative), c.administrative),
		c.description = COALESCE(NULLIF(Description, ''), c.description)
	WHERE c.notification_category_id = NotificationCategoryId;
END//

CREATE PROCEDURE SP_Acquire_Notification_Category(NotificationCategoryId INT)
BEGIN
	SELECT c.notification_category_id, c.title, c.administrative, c.description, c.deleted
	FROM notification_category c
	WHERE c.notification_category_id = NotificationCategoryId;
END//

CREATE PROCEDURE SP_Discard_Notification_Category(NotificationCategoryId INT)
BEGIN
	UPDATE notification_category c SET c.deleted = 'True' WHERE c.notification_category_id = NotificationCategoryId;
END//

-- Undo text: CALL SP_Restore_Discarded_Notification_Category('1')
CREATE PROCEDURE SP_Restore_Discarded_Notification_Category(NotificationCategoryId INT)
BEGIN
	UPDATE notification_category c SET c.deleted = 'False' WHERE c.notification_category_id = NotificationCategoryId;
END//

-- ---------------------------------------------------------------------------------------------
-- Mail queue
-- ---------------------------------------------------------------------------------------------

CREATE PROCEDURE SP_Queue_Message(
	Originator VARCHAR(255), Subject TEXT, Content LONGTEXT, ContentType VARCHAR(64),
	Recipients TEXT, CarbonRecipients TEXT, BlindCarbonRecipients TEXT, ReplyTo VARCHAR(255),
	Attachments TEXT)
BEGIN
	INSERT INTO message_queue (originator, subject, content, content_type, recipients,
		carbon_recipients, blind_carbon_recipients, reply_to, attachments)
	VALUES (NULLIF(Originator, ''), Subject, Content, COALESCE(NULLIF(ContentType, ''), 'text/plain'),
		Recipients, NULLIF(CarbonRecipients, ''), NULLIF(BlindCarbonRecipients, ''),
		NULLIF(ReplyTo, ''), NULLIF(Attachments, ''));
	SELECT LAST_INSERT_ID();
END//

DELIMITER ;
