-- Stand-in for the ERP's database, company 01, for the OLE DB stand-in in stubs/VfpOleDb.
-- Make it with: sqlite3 pro.db < stubs/ProData/pro.sql
-- The data dictionary (sycpath, sydflds) describes each company table; cdosdbf is the folder the
-- table lies in, which the connector replaces with the Path of the Company Id. Fields default to
-- blank or zero, as DBF fields do; a blank date is NULL.

CREATE TABLE sycpath (tablid CHAR(8), compid CHAR(2), cdosdbf CHAR(60));
CREATE TABLE sydflds (tablid CHAR(8), fldno NUMERIC(3), fldsid CHAR(10), descrip CHAR(30), dtype CHAR(1), fldlen NUMERIC(3));

INSERT INTO sycpath VALUES
    ('arcust', '01', '/'), ('icitem', '01', '/'), ('iciloc', '01', '/'), ('somast', '01', '/'),
    ('soaddr', '01', '/'), ('socomm', '01', '/'), ('sotran', '01', '/');

INSERT INTO sydflds VALUES
    ('arcust', 1, 'custno', 'Customer number', 'C', 10),
    ('arcust', 2, 'company', 'Company', 'C', 35),
    ('arcust', 3, 'terr', 'Territory', 'C', 2),
    ('arcust', 4, 'salesmn', 'Salesperson', 'C', 3),
    ('arcust', 5, 'pterms', 'Payment terms', 'C', 20),
    ('arcust', 6, 'pdisc', 'Payment discount', 'N', 5),
    ('arcust', 7, 'pdays', 'Discount days', 'N', 3),
    ('arcust', 8, 'pnet', 'Net days', 'N', 3),
    ('arcust', 9, 'disc', 'Discount', 'N', 5),
    ('arcust', 10, 'gllink', 'GL link', 'C', 3),
    ('icitem', 1, 'item', 'Item', 'C', 20),
    ('icitem', 2, 'stkcode', 'Stock code', 'C', 1),
    ('icitem', 3, 'stkumid', 'Stocking unit', 'C', 4),
    ('icitem', 4, 'sunmsid', 'Selling unit', 'C', 4),
    ('icitem', 5, 'sumfact', 'Selling unit factor', 'N', 10),
    ('iciloc', 1, 'item', 'Item', 'C', 20),
    ('iciloc', 2, 'gllink', 'GL link', 'C', 3),
    ('somast', 1, 'sono', 'Sales order number', 'C', 10),
    ('somast', 2, 'custno', 'Customer number', 'C', 10),
    ('somast', 3, 'fob', 'FOB', 'C', 12),
    ('somast', 4, 'defloc', 'Default location', 'C', 6),
    ('somast', 5, 'glarec', 'AR GL account', 'C', 3),
    ('somast', 6, 'pterms', 'Payment terms', 'C', 20),
    ('somast', 7, 'pdisc', 'Payment discount', 'N', 5),
    ('somast', 8, 'pdays', 'Discount days', 'N', 3),
    ('somast', 9, 'pnet', 'Net days', 'N', 3),
    ('somast', 10, 'disc', 'Discount', 'N', 5),
    ('somast', 11, 'taxrate', 'Tax rate', 'N', 7),
    ('somast', 12, 'ordate', 'Order date', 'D', 8),
    ('somast', 13, 'terr', 'Territory', 'C', 2),
    ('somast', 14, 'salesmn', 'Salesperson', 'C', 3),
    ('somast', 15, 'sostat', 'Status', 'C', 1),
    ('somast', 16, 'sotype', 'Type', 'C', 1),
    ('somast', 17, 'adduser', 'Added by', 'C', 4),
    ('somast', 18, 'adddate', 'Added on', 'D', 8),
    ('somast', 19, 'addtime', 'Added at', 'C', 8),
    ('somast', 20, 'lckstat', 'Lock status', 'C', 1),
    ('somast', 21, 'lckuser', 'Locked by', 'C', 4),
    ('somast', 22, 'lckdate', 'Locked on', 'D', 8),
    ('somast', 23, 'lcktime', 'Locked at', 'C', 8),
    ('somast', 24, 'currid', 'Currency', 'C', 3),
    ('somast', 25, 'exchrat', 'Exchange rate', 'N', 9),
    ('somast', 26, 'prnpktk', 'Pick ticket printed', 'L', 1),
    ('somast', 27, 'websono', 'Web order number', 'C', 20),
    ('somast', 28, 'currhist', 'Currency history', 'C', 1),
    ('soaddr', 1, 'sono', 'Sales order number', 'C', 10),
    ('soaddr', 2, 'company', 'Ship to', 'C', 35),
    ('soaddr', 3, 'address1', 'Address', 'C', 30),
    ('soaddr', 4, 'city', 'City', 'C', 20),
    ('socomm', 1, 'sono', 'Sales order number', 'C', 10),
    ('socomm', 2, 'comment', 'Comment', 'M', 10),
    ('sotran', 1, 'sono', 'Sales order number', 'C', 10),
    ('sotran', 2, 'tranlineno', 'Line number', 'C', 4),
    ('sotran', 3, 'transeq', 'Sequence', 'C', 4),
    ('sotran', 4, 'custno', 'Customer number', 'C', 10),
    ('sotran', 5, 'item', 'Item', 'C', 20),
    ('sotran', 6, 'stkcode', 'Stock code', 'C', 1),
    ('sotran', 7, 'qtyord', 'Quantity ordered', 'N', 10),
    ('sotran', 8, 'price', 'Price', 'N', 12),
    ('sotran', 9, 'umeasur', 'Unit', 'C', 4),
    ('sotran', 10, 'umfact', 'Unit factor', 'N', 10),
    ('sotran', 11, 'glsale', 'Sales GL account', 'C', 3),
    ('sotran', 12, 'glasst', 'Asset GL account', 'C', 3),
    ('sotran', 13, 'disc', 'Discount', 'N', 5),
    ('sotran', 14, 'taxrate', 'Tax rate', 'N', 7),
    ('sotran', 15, 'ordate', 'Order date', 'D', 8),
    ('sotran', 16, 'terr', 'Territory', 'C', 2),
    ('sotran', 17, 'salesmn', 'Salesperson', 'C', 3),
    ('sotran', 18, 'sostat', 'Status', 'C', 1),
    ('sotran', 19, 'sotype', 'Type', 'C', 1),
    ('sotran', 20, 'adduser', 'Added by', 'C', 4),
    ('sotran', 21, 'adddate', 'Added on', 'D', 8),
    ('sotran', 22, 'addtime', 'Added at', 'C', 8),
    ('sotran', 23, 'lckstat', 'Lock status', 'C', 1),
    ('sotran', 24, 'lckuser', 'Locked by', 'C', 4),
    ('sotran', 25, 'lckdate', 'Locked on', 'D', 8),
    ('sotran', 26, 'lcktime', 'Locked at', 'C', 8),
    ('sotran', 27, 'currid', 'Currency', 'C', 3),
    ('sotran', 28, 'exchrat', 'Exchange rate', 'N', 9),
    ('sotran', 29, 'prnpktk', 'Pick ticket printed', 'L', 1),
    ('sotran', 30, 'websono', 'Web order number', 'C', 20),
    ('sotran', 31, 'currhist', 'Currency history', 'C', 1);

-- System settings: str1 (stock location), str3 (decimal places at 7), str6 (ship type), link
-- (default AR GL link at 40), int1 (last sales order number) and str2 (FOB at 13).
CREATE TABLE sysdata (sysid CHAR(8), str1 CHAR(40), str2 CHAR(40), str3 CHAR(40), str6 CHAR(40), link CHAR(60), int1 INTEGER DEFAULT 0);
INSERT INTO sysdata VALUES
    ('IC01', 'MAIN  ', '', '      2', 'UPS GROUND     ', '', 0),
    ('AR01', '', '', '', '', '                                       120DEF', 0),
    ('SO01', '', '            FACTORY     ', '', '', '', 1000);

CREATE TABLE arcust01 (custno CHAR(10) DEFAULT '', company CHAR(35) DEFAULT '', terr CHAR(2) DEFAULT '',
    salesmn CHAR(3) DEFAULT '', pterms CHAR(20) DEFAULT '', pdisc NUMERIC(5,2) DEFAULT 0,
    pdays NUMERIC(3) DEFAULT 0, pnet NUMERIC(3) DEFAULT 0, disc NUMERIC(5,2) DEFAULT 0, gllink CHAR(3) DEFAULT '');
INSERT INTO arcust01 (custno, company, terr, salesmn, pterms, pdisc, pdays, pnet, disc, gllink) VALUES
    ('ACME', 'Acme Supplies', 'NE', 'JS', '2% 10 NET 30', 2, 10, 30, 5, '410'),
    ('BETA', 'Beta Traders', 'SW', 'AK', 'NET 30', 0, 0, 30, 0, '420');

CREATE TABLE icitem01 (item CHAR(20) DEFAULT '', stkcode CHAR(1) DEFAULT '',
    stkumid CHAR(4) DEFAULT '', sunmsid CHAR(4) DEFAULT '', sumfact NUMERIC(10,4) DEFAULT 0);
INSERT INTO icitem01 VALUES
    ('WIDGET', 'Y', 'EA', 'EA', 1),
    ('GADGET', 'Y', 'EA', 'BOX', 12);

CREATE TABLE iciloc01 (item CHAR(20) DEFAULT '', gllink CHAR(3) DEFAULT '');
INSERT INTO iciloc01 VALUES ('WIDGET', '130');

CREATE TABLE somast01 (sono CHAR(10) DEFAULT '', custno CHAR(10) DEFAULT '',
    fob CHAR(12) DEFAULT '', defloc CHAR(6) DEFAULT '', glarec CHAR(3) DEFAULT '', pterms CHAR(20) DEFAULT '',
    pdisc NUMERIC(5,2) DEFAULT 0, pdays NUMERIC(3) DEFAULT 0, pnet NUMERIC(3) DEFAULT 0, disc NUMERIC(5,2) DEFAULT 0,
    taxrate NUMERIC(7,3) DEFAULT 0, ordate DATE, terr CHAR(2) DEFAULT '', salesmn CHAR(3) DEFAULT '',
    sostat CHAR(1) DEFAULT '', sotype CHAR(1) DEFAULT '', adduser CHAR(4) DEFAULT '', adddate DATE,
    addtime CHAR(8) DEFAULT '', lckstat CHAR(1) DEFAULT '', lckuser CHAR(4) DEFAULT '', lckdate DATE,
    lcktime CHAR(8) DEFAULT '', currid CHAR(3) DEFAULT '', exchrat NUMERIC(9,5) DEFAULT 0,
    prnpktk LOGICAL DEFAULT 0, websono CHAR(20) DEFAULT '', currhist CHAR(1) DEFAULT '');

CREATE TABLE soaddr01 (sono CHAR(10) DEFAULT '', company CHAR(35) DEFAULT '', address1 CHAR(30) DEFAULT '',
    city CHAR(20) DEFAULT '');

CREATE TABLE socomm01 (sono CHAR(10) DEFAULT '', comment TEXT DEFAULT '');

CREATE TABLE sotran01 (sono CHAR(10) DEFAULT '', tranlineno CHAR(4) DEFAULT '', transeq CHAR(4) DEFAULT '',
    custno CHAR(10) DEFAULT '', item CHAR(20) DEFAULT '', stkcode CHAR(1) DEFAULT '',
    qtyord NUMERIC(10,2) DEFAULT 0, price NUMERIC(12,2) DEFAULT 0, umeasur CHAR(4) DEFAULT '',
    umfact NUMERIC(10,4) DEFAULT 0, glsale CHAR(3) DEFAULT '', glasst CHAR(3) DEFAULT '',
    disc NUMERIC(5,2) DEFAULT 0, taxrate NUMERIC(7,3) DEFAULT 0, ordate DATE, terr CHAR(2) DEFAULT '',
    salesmn CHAR(3) DEFAULT '', sostat CHAR(1) DEFAULT '', sotype CHAR(1) DEFAULT '', adduser CHAR(4) DEFAULT '',
    adddate DATE, addtime CHAR(8) DEFAULT '', lckstat CHAR(1) DEFAULT '', lckuser CHAR(4) DEFAULT '',
    lckdate DATE, lcktime CHAR(8) DEFAULT '', currid CHAR(3) DEFAULT '', exchrat NUMERIC(9,5) DEFAULT 0,
    prnpktk LOGICAL DEFAULT 0, websono CHAR(20) DEFAULT '', currhist CHAR(1) DEFAULT '');
