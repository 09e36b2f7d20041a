-- Schema for the SQL Server stand-in's PostgreSQL database: the tables and columns that
-- TEReportServer's report queries name, and the T-SQL isnull function and + for text.
create function isnull(text, text) returns text as 'select coalesce($1, $2)' language sql;
create operator + (leftarg = text, rightarg = text, function = textcat);

create table Employee (Id integer primary key, CompanyId integer, DepartmentId integer,
    Surname text, Forename1 text, Forename2 text, WorksNumber text);
create table Expense (Type text primary key, Description text);
create table Transaction (ID integer primary key, EmployeeId integer, Type text, PaymentType text,
    Date date, Description text, Cash numeric(12,2), Notional numeric(12,2), Expenses numeric(12,2),
    Gross numeric(12,2), Good numeric(12,2), Taxed numeric(12,2), Market numeric(12,2),
    WorkSheetId integer, Option00 integer);
create table Car (Id integer primary key, CarBenefitCharge numeric(12,2), FuelBenefitCharge numeric(12,2));
create table Van (Id integer primary key, VanBenefitCharge numeric(12,2), FuelBenefitCharge numeric(12,2));
create table Interest (Id integer primary key, EmployeeId integer,
    Loan1_CashEquivalent numeric(12,2), Loan2_CashEquivalent numeric(12,2), Loan3_CashEquivalent numeric(12,2),
    Loan4_CashEquivalent numeric(12,2), Loan5_CashEquivalent numeric(12,2),
    Loan1_BalanceOutstanding numeric(12,2), Loan2_BalanceOutstanding numeric(12,2), Loan3_BalanceOutstanding numeric(12,2),
    Loan4_BalanceOutstanding numeric(12,2), Loan5_BalanceOutstanding numeric(12,2));
create table Category (Id integer primary key, Description text, Reimbursement boolean);
create table CostTransaction (ID integer primary key, EmployeeId integer, TransactionType text,
    CategoryId integer, Amount numeric(12,2), Date date, Description text);
