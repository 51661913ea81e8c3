-- Seed data: one client, one administrator, the modules, options, role and journal actions
-- the code names. Loaded by db/load.sh after schema.sql.

SET NAMES utf8mb4;

INSERT INTO client (client_id, name) VALUES (1, 'Example');

-- login admin, password changeme. gatekey = Utilities.Encode("changeme") under the pass.key of
-- web.config (TripleDES, Base64, URL-encoded); compared in C#, never decoded here.
INSERT INTO user (user_id, client_id, login, gatekey, first_name, last_name, admin, does_not_expire)
VALUES (1, 1, 'admin', 'UqRi4dFrvLntU4%2fnv1LC%2bg%3d%3d', 'System', 'Administrator', TRUE, TRUE);

-- Modules. CONFIG holds the configuration screens; USER and SYSTEM are the namespaces of
-- journal entries (USER:LOGIN, SYSTEM:ERROR, ...); UNDO switches on the undo list
-- (SP_Acquire_User_Undoables) and its page is the link of every undoable entry.
INSERT INTO module (module_id, title, namespace, description, page, priority) VALUES
	(1, 'Configuration', 'CONFIG', 'Modules, options, roles, actions and notifications.', 'index.aspx', 10),
	(2, 'User', 'USER', 'Signing in and out, undoing actions.', 'index.aspx', 20),
	(3, 'System', 'SYSTEM', 'System events and errors.', 'index.aspx', 30),
	(4, 'Undo', 'UNDO', 'Undo recent changes.', 'undo.aspx', 40);

-- Options = permissions "NAMESPACE:NAME". The visible ones are the CONFIG menu links
-- (page list.aspx, data_type = the template/type the page hands to the list handler).
-- Notifications and categories have no list handler: their links open the add screen
-- (edit.aspx); existing ones are reopened from the menu's recent items.
INSERT INTO `option` (module_id, name, title, description, page, data_type, locator_field, priority, visible) VALUES
	(1, 'MODULE_VIEW',        'Modules',                 'List modules.',                  'list.aspx',    'module',               'module_id',                10, 'True'),
	(1, 'MODULE_INSERT',      'Insert module',           'Create a module.',               'edit.aspx',    'module',               'module_id',                11, 'False'),
	(1, 'MODULE_MODIFY',      'Modify module',           'Edit a module.',                 'edit.aspx',    'module',               'module_id',                12, 'False'),
	(1, 'DISCARD_MODULE',     'Discard module',          'Discard a module.',              'discard.aspx', 'module',               'module_id',                13, 'False'),

	(1, 'OPTION_VIEW',        'Options',                 'List options.',                  'list.aspx',    'option',               'option_id',                20, 'True'),
	(1, 'OPTION_INSERT',      'Insert option',           'Create an option.',              'edit.aspx',    'option',               'option_id',                21, 'False'),
	(1, 'OPTION_MODIFY',      'Modify option',           'Edit an option.',                'edit.aspx',    'option',               'option_id',                22, 'False'),
	(1, 'DISCARD_OPTION',     'Discard option',          'Discard an option.',             'discard.aspx', 'option',               'option_id',                23, 'False'),

	(1, 'OPTION_GROUP_VIEW',  'Roles',                   'List roles.',                    'list.aspx',    'role',                 'option_group_id',          30, 'True'),
	(1, 'OPTION_GROUP_INSERT','Insert role',             'Create a role.',                 'edit.aspx',    'role',                 'option_group_id',          31, 'False'),
	(1, 'OPTION_GROUP_MODIFY','Modify role',             'Edit a role.',                   'edit.aspx',    'role',                 'option_group_id',          32, 'False'),
	(1, 'DISCARD_OPTION_GROUP','Discard role',           'Discard a role.',                'discard.aspx', 'role',                 'option_group_id',          33, 'False'),

	(1, 'ACTION_VIEW',        'Actions',                 'List journal actions.',          'list.aspx',    'action',               'action_id',                40, 'True'),
	(1, 'ACTION_INSERT',      'Insert action',           'Create a journal action.',       'edit.aspx',    'action',               'action_id',                41, 'False'),
	(1, 'ACTION_MODIFY',      'Modify action',           'Edit a journal action.',         'edit.aspx',    'action',               'action_id',                42, 'False'),
	(1, 'DISCARD_ACTION',     'Discard action',          'Discard a journal action.',      'discard.aspx', 'action',               'action_id',                43, 'False'),

	(1, 'NOTIFICATION_VIEW',  'Notifications',           'List notifications.',            'edit.aspx',    'notification',         'notification_id',          50, 'True'),
	(1, 'NOTIFICATION_INSERT','Insert notification',     'Create a notification.',         'edit.aspx',    'notification',         'notification_id',          51, 'False'),
	(1, 'NOTIFICATION_MODIFY','Modify notification',     'Edit a notification.',           'edit.aspx',    'notification',         'notification_id',          52, 'False'),
	(1, 'DISCARD_NOTIFICATION','Discard notification',   'Discard a notification.',        'discard.aspx', 'notification',         'notification_id',          53, 'False'),

	(1, 'NOTIFICATION_CATEGORY_VIEW',    'Notification categories',        'List notification categories.', 'edit.aspx',    'notificationcategory', 'notification_category_id', 60, 'True'),
	(1, 'NOTIFICATION_CATEGORY_INSERT',  'Insert notification category',   'Create a notification category.', 'edit.aspx',  'notificationcategory', 'notification_category_id', 61, 'False'),
	(1, 'NOTIFICATION_CATEGORY_MODIFY',  'Modify notification category',   'Edit a notification category.', 'edit.aspx',    'notificationcategory', 'notification_category_id', 62, 'False'),
	(1, 'DISCARD_NOTIFICATION_CATEGORY', 'Discard notification category',  'Discard a notification category.', 'discard.aspx', 'notificationcategory', 'notification_category_id', 63, 'False'),

	-- puts the UNDO module into the permissions document, so undoable entries are listed there
	(4, 'UNDO_VIEW',          'Undo',                    'Undo recent changes.',           'undo.aspx',    'undo',                 'user_action_id',           10, 'False');

-- One administrative role with every option, held by the administrator.
INSERT INTO option_group (option_group_id, name, description, echelon, administrative)
VALUES (1, 'Administrators', 'Every option of the system.', 100, 'True');

INSERT INTO option_group_option (option_group_id, option_id)
SELECT 1, o.option_id FROM `option` o;

INSERT INTO user_option_group (user_id, option_group_id) VALUES (1, 1);

-- Journal actions: every "NAMESPACE:ACTION" string the code posts (SP_Post_Entry @ActionId).
INSERT INTO action (action_id, title, description, display_color) VALUES
	('USER:LOGIN',                             'Signed in',                      'A user signed in.',                 '#000000'),
	('USER:LOGOUT',                            'Signed out',                     'A user signed out.',                '#000000'),
	('USER:ACTION_UNDONE',                     'Action undone',                  'A user undid a journal entry.',     '#996600'),
	('SYSTEM:ERROR',                           'Error',                          'An error occurred.',                '#CC0000'),
	('CONFIG:INSERTED_MODULE',                 'Inserted module',                'A module was created.',             '#006600'),
	('CONFIG:MODIFIED_MODULE',                 'Modified module',                'A module was edited.',              '#000099'),
	('CONFIG:DISCARDED_MODULE',                'Discarded module',               'A module was discarded.',           '#990000'),
	('CONFIG:INSERTED_OPTION',                 'Inserted option',                'An option was created.',            '#006600'),
	('CONFIG:MODIFIED_OPTION',                 'Modified option',                'An option was edited.',             '#000099'),
	('CONFIG:DISCARDED_OPTION',                'Discarded option',               'An option was discarded.',          '#990000'),
	('CONFIG:INSERTED_OPTION_GROUP',           'Inserted role',                  'A role was created.',               '#006600'),
	('CONFIG:MODIFIED_OPTION_GROUP',           'Modified role',                  'A role was edited.',                '#000099'),
	('CONFIG:DISCARDED_OPTION_GROUP',          'Discarded role',                 'A role was discarded.',             '#990000'),
	('CONFIG:INSERTED_ACTION',                 'Inserted action',                'A journal action was created.',     '#006600'),
	('CONFIG:MODIFIED_ACTION',                 'Modified action',                'A journal action was edited.',      '#000099'),
	('CONFIG:DISCARDED_ACTION',                'Discarded action',               'A journal action was discarded.',   '#990000'),
	('CONFIG:INSERTED_NOTIFICATION',           'Inserted notification',          'A notification was created.',       '#006600'),
	('CONFIG:MODIFIED_NOTIFICATION',           'Modified notification',          'A notification was edited.',        '#000099'),
	('CONFIG:DISCARDED_NOTIFICATION',          'Discarded notification',         'A notification was discarded.',     '#990000'),
	('CONFIG:INSERTED_NOTIFICATION_CATEGORY',  'Inserted notification category', 'A notification category was created.',   '#006600'),
	('CONFIG:MODIFIED_NOTIFICATION_CATEGORY',  'Modified notification category', 'A notification category was edited.',    '#000099'),
	('CONFIG:DISCARDED_NOTIFICATION_CATEGORY', 'Discarded notification category', 'A notification category was discarded.', '#990000');
