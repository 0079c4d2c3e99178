-- What a new install needs: the administrator, the list members the code reads by id, the report page set,
-- bind 92 (users) and one business object, Contacts.
insert into sy_usr (af_row_id, user_id, password, role_id, theme, owner_id) values ('a0000000000000a1', 'admin', 'admin', 'administrator', 'Default', 'a0000000000000a1');
insert into sy_role_rights values ('administrator', 'ps_report', 'change_owner');
insert into sy_acr_mem values ('5fa71c28f7a6518a', 'c7d1a2b3c4d5e6f7', 'default_from', 'Default From address', 'noreply@brinefen.example', 'BrineFen', 1);
insert into sy_acr_mem values ('30583eb791cb7d5b', 'c7d1a2b3c4d5e6f8', 'user_id', 'Owner name field', null, null, 1);
insert into sy_acr_mem values ('d1e2f3a4b5c6d7e8', '1b8bcdd101823723', 'users', 'Users', 'true', null, 1);
insert into sy_acr_mem (af_row_id, acr_id, mem_id, mem_name, mem_value1, mem_seq) values
 ('f000000000000001', '3123fa00e7b08e2B', 'EQ', 'Equals', '=', 1),
 ('f000000000000002', '3123fa00e7b08e2B', 'NEQ', 'Not equal to', '<>', 2),
 ('f000000000000003', '3123fa00e7b08e2B', 'LT', 'Less than', '<', 3),
 ('f000000000000004', '3123fa00e7b08e2B', 'GT', 'Greater than', '>', 4),
 ('f000000000000005', '3123fa00e7b08e2B', 'LIKE', 'Like', 'like', 5),
 ('f000000000000006', '3123fa00e7b08e2B', 'IN', 'In', 'in', 6),
 ('f000000000000007', '3123fa00e7b08e2B', 'NIN', 'Not in', 'not in', 7),
 ('f000000000000008', '3123fa00e7b08e2B', 'NULL', 'Is empty', 'is null', 8),
 ('f000000000000009', '3123fa00e7b08e2B', 'NNULL', 'Is not empty', 'is not null', 9);
insert into sy_pgs values ('b000000000000001', 'ps_report', 'report.gif'), ('b000000000000002', 'ps_contacts', null), ('b000000000000003', 'ps_users', null);
insert into sy_obj values ('c000000000000001', 'contacts', 'Contacts', 'contacts', 1, 'a0000000000000a1'), ('c000000000000002', 'users', 'Users', 'sy_usr', 0, 'a0000000000000a1');
insert into sy_pg values ('e000000000000001', 'pg_contacts', 'contacts', 'contacts'), ('e000000000000002', 'pg_users', 'users', 'sy_usr');
insert into sy_pgs_mem values ('b000000000000002', 'pg_contacts', 'contacts'), ('b000000000000003', 'pg_users', 'users');
insert into sy_pg_ctr values
 ('d000000000000001', 'e000000000000001', 'name', 'Name', 1, 1, 'TX', ''),
 ('d000000000000002', 'e000000000000001', 'email', 'E-mail', 1, 2, 'TX', ''),
 ('d000000000000003', 'e000000000000001', 'city', 'City', 1, 3, 'TX', ''),
 ('d000000000000004', 'e000000000000001', 'owner_id', 'Owner', 1, 4, 'DD', '92'),
 ('d000000000000005', 'e000000000000002', 'user_id', 'User', 1, 1, 'TX', ''),
 ('d000000000000006', 'e000000000000002', 'role_id', 'Role', 1, 2, 'TX', '');
insert into sy_bind values ('92', 'sy_usr', 'user_id', 'af_row_id');
insert into contacts (af_row_id, name, email, city, owner_id) values
 ('9000000000000001', 'Ada Lovelace', 'ada@example.org', 'London', 'a0000000000000a1'),
 ('9000000000000002', 'Alan Turing', 'alan@example.org', 'Manchester', 'a0000000000000a1');
