-- Stand-in for the InventoryPlus company database: the tables and columns the Job Card plug-in
-- reads and writes, typed so Dapper hands back what the plug-in converts (TEXT dates and
-- free-text fields, INTEGER ids and flags, REAL quantities and money).
CREATE TABLE IF NOT EXISTS WorkOrder_header (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Branch_Id INTEGER NOT NULL DEFAULT 1,
    ledger_type INTEGER NOT NULL DEFAULT 4,
    ref_no TEXT NOT NULL,
    ref_dt TEXT NOT NULL,
    fld1 TEXT, fld2 TEXT, fld3 TEXT, fld4 TEXT, fld5 TEXT,
    particular TEXT,
    customer_id INTEGER,
    Cash_Cust_Id INTEGER,
    assembled_by INTEGER,
    Loc_Id INTEGER,
    due_dt TEXT,
    Add_other REAL,
    notes TEXT,
    sales_bill_no TEXT,
    wo_received_dt TEXT,
    wo_finish_dt TEXT,
    status INTEGER,
    modifiedOn TEXT
);
CREATE TABLE IF NOT EXISTS Stock_register (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Branch_Id INTEGER NOT NULL DEFAULT 1,
    ledger_type INTEGER NOT NULL,
    ref_no TEXT NOT NULL,
    ref_dt TEXT NOT NULL,
    Item_Id INTEGER,
    fld1 TEXT,
    qty REAL,
    rate REAL,
    fld2 TEXT, fld3 TEXT, fld4 TEXT, fld5 TEXT,
    type TEXT
);
CREATE TABLE IF NOT EXISTS Audit_Trial (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Module_type INTEGER,
    Branch_Id INTEGER,
    ref_no TEXT,
    ref_date TEXT,
    ref_type TEXT,
    Operation INTEGER,
    modifiedOn TEXT,
    modifiedBy INTEGER,
    short_note TEXT,
    auditTrail TEXT
);
CREATE TABLE IF NOT EXISTS Item_groups (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    group_name TEXT,
    stock_type INTEGER,
    packing_label TEXT
);
CREATE TABLE IF NOT EXISTS Items (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    name TEXT NOT NULL,
    Group_Id INTEGER,
    packing TEXT,
    is_deleted INTEGER DEFAULT 0
);
CREATE TABLE IF NOT EXISTS Item_rates (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    item_Id INTEGER NOT NULL,
    price_Id INTEGER NOT NULL,
    rate REAL
);
CREATE TABLE IF NOT EXISTS Users (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Username TEXT NOT NULL,
    splFld1 TEXT,
    is_deleted INTEGER DEFAULT 0
);
CREATE TABLE IF NOT EXISTS Brokerage (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    name TEXT,
    phone TEXT,
    email TEXT,
    is_deleted INTEGER DEFAULT 0
);
CREATE TABLE IF NOT EXISTS Label_Info (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Lable_Name TEXT,
    Label_Value TEXT,
    Edited_Value TEXT
);
CREATE TABLE IF NOT EXISTS Defaults (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    enable_brokerage INTEGER DEFAULT 0,
    brokerage_label TEXT
);
CREATE TABLE IF NOT EXISTS Heads (
    Head_Id INTEGER PRIMARY KEY AUTOINCREMENT,
    name TEXT,
    phone TEXT,
    Group_Id INTEGER,
    is_deleted INTEGER DEFAULT 0
);
CREATE TABLE IF NOT EXISTS Customer_Master (
    Cust_Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Name TEXT,
    Phone TEXT
);
CREATE TABLE IF NOT EXISTS Locations (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    name TEXT,
    is_deleted INTEGER DEFAULT 0
);
CREATE TABLE IF NOT EXISTS Payment_mode (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    description TEXT,
    is_deleted INTEGER DEFAULT 0
);
CREATE TABLE IF NOT EXISTS Estimation_header (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Branch_Id INTEGER NOT NULL DEFAULT 1,
    bill_no TEXT NOT NULL,
    bill_dt TEXT,
    Head_Id INTEGER,
    Cash_Cust_Id INTEGER,
    particular TEXT,
    net_amount REAL
);
CREATE TABLE IF NOT EXISTS Estimation_details (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Branch_Id INTEGER NOT NULL DEFAULT 1,
    bill_no TEXT NOT NULL,
    bill_dt TEXT,
    Item_Id INTEGER,
    qty REAL,
    rate REAL,
    discount REAL,
    vat_per REAL,
    sec_tax_per REAL
);
