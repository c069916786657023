-- Back-office data of the server stand-in, loaded into a new store (tables and columns of the app's dbStructures.txt plus Srv*).
-- Texts that the app keeps compressed (descriptions, SQL of forms and work orders) are plain here: the server packs them when it serves them.
-- User demo / demo. Company 1 "Demo Foods" (branches 1, 2), company 2 "Demo Tools" (branch 3). Dates relative to today.
insert into SrvUser (OId, UserName, Password, FirstName, LastName, Phone, EMail) values ('5f1d0c1e-7a3b-4c2d-9e8f-0a1b2c3d4e5f', 'demo', 'demo', 'Deniz', 'Demir', '+90 555 000 0001', 'demo@example.com');
insert into SecurityUser (OId, UserName, FirstName, LastName, Phone, EMail) values ('5f1d0c1e-7a3b-4c2d-9e8f-0a1b2c3d4e5f', 'demo', 'Deniz', 'Demir', '+90 555 000 0001', 'demo@example.com');

insert into Company (OID, Code, Name, LocalCurrency) values (1, 'C01', 'Demo Foods', 1), (2, 'C02', 'Demo Tools', 1);
insert into Branch (OID, Code, Name, Company) values (1, 'B01', 'Istanbul', 1), (2, 'B02', 'Ankara', 1), (3, 'B03', 'Izmir', 2);
insert into Currency (OID, Code, Name, Company) values (1, 'TRY', 'Turkish Lira', 1), (2, 'EUR', 'Euro', 1), (1, 'TRY', 'Turkish Lira', 2);

-- P0010-P0014 decimals, P0100 default warehouse (code), P0512 km at start/end of the day, P0550/P0551 send/receive on My page,
-- P0555 route-plan requests, P0557 hot-sale loading request, P1198 expenses
insert into Parameters (Code, Company, ValueType, ValueInt) values ('P0010', 1, 2, 2), ('P0011', 1, 2, 2), ('P0012', 1, 2, 2), ('P0013', 1, 2, 4), ('P0014', 1, 2, 2),
  ('P0010', 2, 2, 0), ('P0011', 2, 2, 2), ('P0012', 2, 2, 2), ('P0013', 2, 2, 4), ('P0014', 2, 2, 2);
insert into Parameters (Code, Company, ValueType, ValueStr) values ('P0100', 1, 1, 'W01'), ('P0100', 2, 1, 'W02');
insert into Parameters (Code, Company, ValueType, ValueBit) values ('P0512', 1, 5, 1), ('P0550', 1, 5, 1), ('P0551', 1, 5, 1), ('P0555', 1, 5, 1), ('P0557', 1, 5, 1), ('P1198', 1, 5, 1), ('P1050', 2, 5, 1);

insert into CurrAccCategory (OID, Name, Company, ParentCategory) values (1, 'Markets', 1, NULL), (2, 'Restaurants', 1, NULL);
insert into CurrAcc (OID, Code, Name, ShortName, Type, Category, Address1, ZipCode, Country, Province, District, Latitude, Longitude, Email, PhoneNumber, ContactPerson, TaxType, TaxOffice, TaxNumber, DefaultDueDay, DefaultPaymentMethod, LockType, IsEInvoiceUser, RiskLimit, DefaultCurr, Company, CMAccount,
  DistributorDiscountMethod, AccountSettlementType, RiskActionOnSalesOrder, RiskActionOnSalesWayBill, RiskActionOnSalesInvoice) values
  (101, 'M001', 'Anadolu Market', 'Anadolu', 1, 1, 'Bagdat Cad. 12', '34710', 'TR', '34', '1', 40.9760, 29.0650, 'anadolu@example.com', '+90 216 000 0101', 'Ali Kaya', 1, 'Kadikoy', '1110000001', 30, 0, 0, 0, 50000, 1, 1, 0, 0, 0, 0, 0, 0),
  (102, 'M002', 'Bosphorus Cafe', 'Bosphorus', 1, 2, 'Iskele Sok. 3', '34349', 'TR', '34', '2', 41.0430, 29.0080, 'cafe@example.com', '+90 212 000 0102', 'Ayse Yilmaz', 1, 'Besiktas', '1110000002', 15, 0, 0, 1, 20000, 1, 1, 0, 0, 0, 0, 0, 0),
  (103, 'M003', 'Galata Grocery', 'Galata', 1, 1, 'Galip Dede Cad. 7', '34421', 'TR', '34', '3', 41.0256, 28.9741, NULL, '+90 212 000 0103', 'Mehmet Demir', 1, 'Beyoglu', '1110000003', 30, 0, 0, 0, 30000, 1, 1, 0, 0, 0, 0, 0, 0),
  (201, 'T001', 'Ege Hardware', 'Ege', 1, NULL, 'Kordon 5', '35220', 'TR', '35', '4', 38.4237, 27.1428, NULL, '+90 232 000 0201', 'Can Ege', 1, 'Konak', '2220000001', 30, 0, 0, 0, 40000, 1, 2, 0, 0, 0, 0, 0, 0);
insert into RouteDef (Company, CurrAcc, RDate, Priority, EstimatedVTime, EstMinute) values
  (1, '101', date('now', 'localtime'), 1, date('now', 'localtime') || ' 09:30', 30),
  (1, '102', date('now', 'localtime'), 2, date('now', 'localtime') || ' 11:00', 20),
  (1, '103', date('now', 'localtime', '+1 day'), 1, NULL, NULL),
  (2, '201', date('now', 'localtime'), 1, NULL, NULL);
insert into CurrAccBalance (CurrAcc, Credit, Debit, Company) values (101, 1200, 4500, 1), (102, 0, 800, 1), (103, 300, 300, 1), (201, 0, 0, 2);
insert into CurrAccRiskValues (CurrAcc, Company, RiskLimit, Balance, OrderRisk, CheckRisk, PNoteRisk, TotalRisk) values (101, 1, 50000, 3300, 0, 0, 0, 3300), (102, 1, 20000, 800, 0, 0, 0, 800);
-- statement lines: IO 1 debit, -1 credit; types 50 sales invoice, 150 cash collection; the invoice is still open for 3300
insert into CurrAccTr (ActualDate, CurrAcc, DueDate, IO, LocalAmount, ReceiptNo, SlipNo, Staff, Type) values (date('now', 'localtime', '-10 day'), 101, date('now', 'localtime', '+20 day'), 1, 4500, 'F-0001', 'F-0001', 'demo', 50), (date('now', 'localtime', '-5 day'), 101, date('now', 'localtime', '-5 day'), -1, 1200, 'T-0001', 'T-0001', 'demo', 150);
insert into CurrAccTrUnC (OID, ActualDate, Amount, CurrAcc, DueDate, IO, SettAmount, SlipNo, Staff, Type) values ('f0000000-0000-4000-8000-000000000001', date('now', 'localtime', '-10 day'), 4500, 101, date('now', 'localtime', '+20 day'), 1, 3300, 'F-0001', 'demo', 50);
insert into VisitOldNotes (OID, Company, CurrAcc, Description, RDate, Type) values ('0c9a1b2e-0001-4000-8000-000000000001', 1, 101, 'Wants the new yoghurt sizes.', date('now', 'localtime', '-7 day'), 0);
insert into SkipReason (OID, Name, Company) values (1, 'Shop closed', 1), (2, 'Owner absent', 1);
insert into ReturnReason (OID, Code, Name, Company, IsSalable) values (1, 'R1', 'Damaged', 1, 0), (2, 'R2', 'Expired', 1, 0);
insert into CancelReason (OID, Name, Company) values (1, 'Customer changed mind', 1);
insert into Bank (OID, Name, Company) values (1, 'Demo Bank', 1);
insert into CreditCardPlan (OID, Code, Name, Company) values (1, 'CC1', 'Single payment', 1);
insert into ExpenseDef (OID, Name, Company) values (1, 'Fuel', 1), (2, 'Meal', 1);

insert into Warehouse (OID, Code, Name, Company) values (1, 'W01', 'Main depot', 1), (2, 'W02', 'Tools depot', 2);
insert into ProductCategory (OID, Code, Name, Company, ParentCategory) values (1, 'DRY', 'Dairy', 1, NULL), (2, 'BEV', 'Beverages', 1, NULL), (3, 'HND', 'Hand tools', 2, NULL);
insert into Product (OID, Code, Name, BaseUnit, Category, Company, MinSalesQuantity, PriceUnit, RecordStatus, SalesFold, SalesUnit, SalesVATRate, SerialNoInventoryCheck) values
  (1, 'P001', 'Yoghurt 1 kg', 11, 1, 1, 1, 11, 1, 1, 11, 10, 0),
  (2, 'P002', 'Ayran 250 ml', 21, 2, 1, 1, 21, 1, 1, 21, 10, 0),
  (3, 'P003', 'White cheese 500 g', 31, 1, 1, 1, 31, 1, 1, 31, 10, 0),
  (4, 'T001', 'Hammer', 41, 3, 2, 1, 41, 1, 1, 41, 20, 0);
insert into ProductUnit (OID, Name, Denominator, Numerator) values (11, 'Piece', 1, 1), (12, 'Box (6)', 6, 1), (21, 'Piece', 1, 1), (22, 'Crate (24)', 24, 1), (31, 'Piece', 1, 1), (41, 'Piece', 1, 1);
insert into ProductBar (Product, ProductUnit, Barcode) values (1, 11, '8690000000011'), (1, 12, '8690000000012'), (2, 21, '8690000000021'), (2, 22, '8690000000022'), (3, 31, '8690000000031'), (4, 41, '8690000000041');
insert into ProductPrice (Company, IsVATInc, Price, Product, Unit, OptPrice1, OptPrice2, OptPrice3) values (1, 0, 45, 1, 11, 0, 0, 0), (1, 0, 260, 1, 12, 0, 0, 0), (1, 0, 12.5, 2, 21, 0, 0, 0), (1, 0, 290, 2, 22, 0, 0, 0), (1, 0, 95, 3, 31, 0, 0, 0), (2, 0, 180, 4, 41, 0, 0, 0);
insert into ProductBranches (Branch, Product) values (1, 1), (1, 2), (1, 3), (2, 1), (2, 2), (3, 4);
insert into ProdCatList (Category, Product) values (1, 1), (2, 2), (1, 3), (3, 4);
insert into ProductExtra (AlternativeName, Company, Product, PriceUnit, RecordStatus, SalesUnit) values ('Yoghurt', 1, 1, 11, 1, 11), ('Ayran', 1, 2, 21, 1, 21), ('Cheese', 1, 3, 31, 1, 31), ('Hammer', 2, 4, 41, 1, 41);
insert into WHBalance (Amount, Company, Product, Warehouse) values (120, 1, 1, 1), (480, 1, 2, 1), (60, 1, 3, 1), (25, 2, 4, 2);

-- a task for the customers on the route, a personal task, a visit survey, a data form
insert into Duty (OID, Name, Description, GroupN, ClosureType, StartDate, EndDate, Type, IsMandatory, IsRegular, IsPhotoRequired, MinPhotoCount, AllowSelectionFromFile, CreatedOn, CreatedByName, Company, DoDataSync) values
  (1, 'Check shelf display', 'Photograph the dairy shelf.', 'Merchandising', 0, date('now', 'localtime', '-1 day'), date('now', 'localtime', '+30 day') || ' 23:59', 10, 0, 0, 0, 0, 0, date('now', 'localtime', '-1 day'), 'Back office', 1, 0),
  (2, 'Send weekly stock list', 'E-mail the stock list.', 'Admin', 0, date('now', 'localtime', '-1 day'), date('now', 'localtime', '+7 day') || ' 23:59', 0, 0, 0, 0, 0, 0, date('now', 'localtime', '-1 day'), 'Back office', 1, 0);
insert into DutyCurrAcc (CurrAcc, Duty) values (101, 1), (102, 1);
insert into DutyAnswer (OID, Duty, AnswerType, AnswerTitle) values (1, 1, 0, 'Done'), (2, 1, 1, 'Not possible'), (3, 2, 0, 'Sent');
insert into DutyData (OID, Duty, Visibility, Caption, DataType) values (1, 1, 0, 'Facings', 2);
insert into FieldSurvey (OID, Name, GroupN, Description, ClosureType, StartDate, EndDate, Type, IsMandatory, CreatedOn, Company, DoDataSync) values
  (1, 'Customer satisfaction', 'Quality', 'Three short questions.', 0, date('now', 'localtime', '-1 day'), date('now', 'localtime', '+30 day') || ' 23:59', 10, 0, date('now', 'localtime', '-1 day'), 1, 0);
insert into FieldSurveyCurrAcc (CurrAcc, FieldSurvey) values (101, 1), (102, 1), (103, 1);
insert into FieldSurveyItem (OID, FieldSurvey, Description, ItemNo, IsMandatory, Type, IsPhotoRequired, MinPhotoCount, AllowSelectionFromFile, MaxPhotoCount) values
  (1, 1, 'Are deliveries on time?', 1, 1, 3, 0, 0, 0, 0), (2, 1, 'How many fridges are ours?', 2, 0, 1, 0, 0, 0, 0);
insert into FieldSurveyItemValue (OID, FieldSurvey, FieldSurveyItem, Description, Priority, IsPhotoRequired, JumpTo, HasTextValue, HasNumericValue, NumericValueCaption, HasDateValue) values
  (1, 1, 1, 'Yes', 1, 0, 0, 0, 0, NULL, 0), (2, 1, 1, 'No', 2, 0, 0, 0, 0, NULL, 0), (3, 1, 2, 'Count', 1, 0, 0, 0, 1, 'Fridges', 0);
insert into MDO (OID, Company, Title, Type, Description, IsMandatory, AllowMultipleEnteries, GPSRequiredOnSave, Priority, DoDataSync, FormType) values (1, 1, 'Competitor prices', 10, 'Shelf prices of competitors', 0, 1, 0, 1, 0, 0);
-- fields: Text1 (20) text, Numeric1 (1) decimal; a tab (layout Type 2) holds the layout items (Type 1) that point at the properties;
-- the list of records shows the properties (MDOPr.OID) in its sections
insert into MDOPr (OID, MDO, DisplayName, DataType, Field, IsRequired, MaxLength, ValueMember, DisplayMember, AllowFileSelection, AllowMultiplePicture, GridRowHeigt, VisibleIndex) values
  ('1', 1, 'Brand', 0, 20, 1, 50, 0, 1, 0, 0, 0, 0), ('2', 1, 'Price', 1, 1, 0, 0, 0, 1, 0, 0, 0, 1);
insert into MDOVLy (OID, MDO, Property, Type, Direction, IsCardGroup, Caption, ShowCaption, ParentItem, VisibleIndex, HLayout, VLayout, CaptionLocation) values
  ('10', 1, NULL, 2, 0, 0, 'Prices', 1, NULL, 0, 0, 0, 0), ('1', 1, '1', 1, 0, 0, 'Brand', 1, 10, 0, 0, 0, 0), ('2', 1, '2', 1, 0, 0, 'Price', 1, 10, 1, 0, 0, 0);
insert into MDOGrLy (MDO, Property, Section, VisibleIndex) values (1, '1', 0, 0), (1, '2', 1, 1);
insert into MDOCurrAcc (CurrAcc, MDO) values (101, 1), (102, 1);
insert into MDOBr (MDO, Branch) values (1, 1), (1, 2);

-- a work order, a proposal, a pending dispatch
insert into WorkOrderType (OID, Name) values (1, 'Fridge service');
insert into WorkOrderClosureState (OID, Name, Company, Meaning) values (1, 'Completed', 1, 100), (2, 'Postponed', 1, 0);
insert into WorkOrderTrProcessType (OID, Name, Company) values (1, 'Visit', 1);
insert into WorkOrder (OID, ActualDate, Address1, Company, CurrAcc, Description, DueDate, Number, PhoneNumber, PlannedDate, Province, Status, Summary, Type) values
  ('7e0a0000-0000-4000-8000-000000000001', date('now', 'localtime', '-2 day'), 'Bagdat Cad. 12', 1, 101, 'The display fridge is not cooling.', date('now', 'localtime', '+3 day'), 'WO-0001', '+90 216 000 0101', date('now', 'localtime'), '34', 0, 'Fridge repair', 1);
insert into ProposalStage (OID, Name, Company, Meaning, Priority) values ('1', 'Open', 1, 0, 1), ('2', 'Won', 1, 10, 2), ('3', 'Lost', 1, 11, 3);
insert into ProposalPaymentType (OID, Name, Company) values ('1', 'Cash', 1), ('2', '30 days', 1);
insert into ProposalLostReason (OID, Name, Company) values ('1', 'Price', 1);
insert into Proposal (OID, ActivityID, IsSend, IsNew, ActualDate, Summary, Description, RevisionNumber, SlipNo, Stage, Amount, Currency, ExchangeRate, CurrentAccount, ContactPerson, PaymentType, PaymentDueDay, Company, Branch, IsDeleted) values
  ('9b0c0000-0000-4000-8000-000000000001', NULL, 1, 0, date('now', 'localtime', '-3 day'), 'Summer dairy offer', 'Yoghurt and ayran for the summer', 1, 'PR-0001', '1', 2130, 1, 1, 102, 'Ayse Yilmaz', '2', 30, 1, 1, 0);
insert into ProposalItem (OID, Proposal, Product, Quantity, Unit, UnitPrice) values ('9b0c0000-0000-4000-8000-0000000000a1', '9b0c0000-0000-4000-8000-000000000001', 1, 3, 12, 260), ('9b0c0000-0000-4000-8000-0000000000a2', '9b0c0000-0000-4000-8000-000000000001', 2, 5, 22, 270);
insert into PendingDisp (OID, ActualDate, Company, CurrAcc, DocumentNo, GrandTotal, ShipTo, SlipNo) values ('5d150000-0000-4000-8000-000000000001', date('now', 'localtime', '-1 day'), 1, 101, 'SO-0001', 1122, 101, 'SO-0001');
insert into PendingDispItem (OID, SlipOID, Product, Quantity, Unit, UnitPrice, IsFree, Dis1) values (1, '5d150000-0000-4000-8000-000000000001', 1, 4, 12, 255, 0, 0), (2, '5d150000-0000-4000-8000-000000000001', 3, 1, 31, 95, 0, 0);

-- server-side lists: serial states and manufacturers (WMS), reasons for an incomplete e-commerce order; an e-commerce order; a ToGO duty
insert into SrvLookup (Kind, OID, Code, Name) values ('SerialState', '1', 'NEW', 'New'), ('SerialState', '2', 'USED', 'Used'), ('Manufacturer', '1', 'ACME', 'Acme Tools'),
  ('IncompleteReason', '1', 'OOS', 'Out of stock'), ('IncompleteReason', '2', 'DMG', 'Damaged');
insert into SrvECOrder (Oid, SlipNo, Name, Address, Neighbourhood, Region, TelNo, GrandTotal, Note, Company, Status) values ('EC-0001', 'W-1001', 'Elif Sahin', 'Moda Cad. 20', 'Moda', 'Kadikoy', '+90 555 000 0301', 115, 'Ring twice', 1, 0);
insert into SrvECOrderItem (ECOrder, Product, Quantity, ReadQuantity) values ('EC-0001', 1, 2, 0), ('EC-0001', 2, 2, 0);
insert into SrvToGoDuty (StaffOid, CreatedOn, Json) values ('5f1d0c1e-7a3b-4c2d-9e8f-0a1b2c3d4e5f', date('now', 'localtime'), '{"OID":1,"Description":"Photograph the new display","StaffOid":"5f1d0c1e-7a3b-4c2d-9e8f-0a1b2c3d4e5f","StaffName":"Deniz Demir","TargetID":"101","TargetName":"Anadolu Market","TargetType":0,"IsMandatory":true,"IsPhoto":true,"MinPhotoCount":1,"Answer":null,"Photos":[]}');

-- the ToGo map in the menu
insert into Parameters (Code, Company, ValueType, ValueBit) values ('X0100', 1, 5, 1);

-- chat: a second user (ayse / ayse) to talk with; a group of the two with a message of Deniz's that Ayşe has not read yet
insert into SrvUser (OId, UserName, Password, FirstName, LastName, Phone, EMail) values ('8c3b7e2a-1d4f-4a6b-9c8d-2e3f4a5b6c7d', 'ayse', 'ayse', 'Ayşe', 'Kaya', '+90 555 000 0002', 'ayse@example.com');
insert into SecurityUser (OId, UserName, FirstName, LastName, Phone, EMail) values ('8c3b7e2a-1d4f-4a6b-9c8d-2e3f4a5b6c7d', 'ayse', 'Ayşe', 'Kaya', '+90 555 000 0002', 'ayse@example.com');
insert into SrvChatGroup (Id, Name, Description, Owner) values (1, 'Satış Ekibi', 'Saha satış ekibi', '5f1d0c1e-7a3b-4c2d-9e8f-0a1b2c3d4e5f');
insert into SrvChatGroupMember (GroupId, UserOId) values (1, '5f1d0c1e-7a3b-4c2d-9e8f-0a1b2c3d4e5f'), (1, '8c3b7e2a-1d4f-4a6b-9c8d-2e3f4a5b6c7d');
insert into SrvChatMessage (Sender, GroupId, Type, Text, SentOn) values ('5f1d0c1e-7a3b-4c2d-9e8f-0a1b2c3d4e5f', 1, 'Text', 'Yarın toplantı 09:00', datetime('now', 'localtime', '-1 hour'));

-- collections: cash, card, check, note and bank transfer on; the default safe and card plan; a bank account's plan ('@');
-- a special code for checks and notes; Bosphorus Cafe settles by hand and owes two invoices (SettAmount: what is still open)
insert into Parameters (Code, Company, ValueType, ValueBit) values ('P0535', 1, 5, 1), ('P0536', 1, 5, 1), ('P0537', 1, 5, 1), ('P0538', 1, 5, 1), ('P2410', 1, 5, 1);
insert into Parameters (Code, Company, ValueType, ValueStr) values ('P0311', 1, 1, 'K01'), ('P0312', 1, 1, 'CC1');
insert into CreditCardPlan (OID, Code, Name, Company) values (2, 'BNK1', '@Demo Bank TR01', 1);
insert into SpecCode (OID, Code, Name, Company, Type) values (1, 'PF', 'Portfolio', 1, 3);
update CurrAcc set AccountSettlementType = 1 where OID = 102;
insert into CurrAccTr (ActualDate, CurrAcc, DueDate, IO, LocalAmount, ReceiptNo, SlipNo, Staff, Type) values (date('now', 'localtime', '-20 day'), 102, date('now', 'localtime', '-5 day'), 1, 500, 'F-0101', 'F-0101', 'demo', 50), (date('now', 'localtime', '-8 day'), 102, date('now', 'localtime', '+7 day'), 1, 300, 'F-0102', 'F-0102', 'demo', 50);
insert into CurrAccTrUnC (OID, ActualDate, Amount, CurrAcc, DueDate, IO, SettAmount, SlipNo, Staff, Type) values ('f0000000-0000-4000-8000-000000000101', date('now', 'localtime', '-20 day'), 500, 102, date('now', 'localtime', '-5 day'), 1, 500, 'F-0101', 'demo', 50),
  ('f0000000-0000-4000-8000-000000000102', date('now', 'localtime', '-8 day'), 300, 102, date('now', 'localtime', '+7 day'), 1, 300, 'F-0102', 'demo', 50);

-- route list, new points, customer card, location, the visit's distance check
-- P0521 new points, P0540 the location tile, P0541 relocate, P0998 potential customer -> customer (Demo Foods);
-- P0661 the distance check at the visit's start, P0662 its tolerance in metres (Demo Tools, whose customer has a location)
insert into Parameters (Code, Company, ValueType, ValueBit) values ('P0521', 1, 5, 1), ('P0540', 1, 5, 1), ('P0541', 1, 5, 1), ('P0998', 1, 5, 1), ('P0661', 2, 5, 1);
insert into Parameters (Code, Company, ValueType, ValueInt) values ('P0662', 2, 2, 500);
-- the card's risk block; phone numbers in the local form (11 digits, leading 0) that the call button and the edit expect
update CurrAcc set DelayedMaturityDay = 10, DelayedMaturityAmount = 2500, PhoneNumber = '02160000101' where OID = 101;
update CurrAcc set DelayedMaturityDay = 5, DelayedMaturityAmount = 1000, PhoneNumber = '02120000102' where OID = 102;
update CurrAcc set DelayedMaturityDay = 10, DelayedMaturityAmount = 1500, PhoneNumber = '02120000103' where OID = 103;
update CurrAcc set DelayedMaturityDay = 15, DelayedMaturityAmount = 2000, PhoneNumber = '02320000201' where OID = 201;
-- a potential customer (type 6) on today's route, without a location yet
insert into CurrAcc (OID, Code, Name, ShortName, Type, Category, Address1, Country, Province, District, PhoneNumber, ContactPerson, TaxType, DefaultDueDay, DefaultPaymentMethod, LockType, IsEInvoiceUser, RiskLimit, DelayedMaturityDay, DelayedMaturityAmount, DefaultCurr, Company, CMAccount,
  DistributorDiscountMethod, AccountSettlementType, RiskActionOnSalesOrder, RiskActionOnSalesWayBill, RiskActionOnSalesInvoice) values
  (104, 'M004', 'Moda Bakery', 'Moda', 6, 1, 'Moda Cad. 40', 'TR', '34', '1', '02160000104', 'Zeynep Aksoy', 1, 0, 0, 0, 0, 5000, 0, 0, 1, 1, 0, 0, 0, 0, 0, 0);
insert into RouteDef (Company, CurrAcc, RDate, Priority, EstimatedVTime, EstMinute) values (1, '104', date('now', 'localtime'), 3, NULL, NULL);
insert into CurrAccBalance (CurrAcc, Credit, Debit, Company) values (104, 0, 0, 1);
-- the fields of a new point (Type 0) and of the edit (Type 1): name (0, mandatory), phone (13), e-mail (16)
insert into CCRule (OID, Type, Field, AllowEdit, IsMandatory, Priority, GroupIndex, CTypeCritria, DefaultValue, Company, AdditionalField, Description, Caption) values
  (1, 0, 0, 1, 1, 1, 0, 0, NULL, 1, NULL, NULL, NULL), (2, 0, 13, 1, 0, 2, 0, 0, NULL, 1, NULL, NULL, NULL), (3, 0, 16, 1, 0, 3, 0, 0, NULL, 1, NULL, NULL, NULL),
  (4, 1, 0, 1, 1, 1, 0, 0, NULL, 1, NULL, NULL, NULL), (5, 1, 13, 1, 0, 2, 0, 0, NULL, 1, NULL, NULL, NULL), (6, 1, 16, 1, 0, 3, 0, 0, NULL, 1, NULL, NULL, NULL);

-- WMS: company 2 documents (P1055 goods receipt, P1056 warehouse issue, P1059 cycle count), shipping load (P1080),
-- serials (P1082 new serial, P1083 serial state), e-commerce delivery (P1321), the barcode field on a document's lines (P0946);
-- company 1 e-commerce picking (P1050 menu, P1320)
insert into Parameters (Code, Company, ValueType, ValueBit) values ('P0946', 2, 5, 1), ('P1055', 2, 5, 1), ('P1056', 2, 5, 1), ('P1059', 2, 5, 1), ('P1080', 2, 5, 1),
  ('P1082', 2, 5, 1), ('P1083', 2, 5, 1), ('P1321', 2, 5, 1), ('P1050', 1, 5, 1), ('P1320', 1, 5, 1);
-- barcodes: 13 digits are a product barcode (ProductBar), SN-nnnn a serial number (SRBalance)
insert into BarType (BTypeStr, Criteria) values ('BBBBBBBBBBBBB', NULL), ('SSSSSSS', 'SN-????');
-- shipping load: hammers also by the box of 6, a shipping order of Ege Hardware for 2 boxes
insert into ProductUnit (OID, Name, Denominator, Numerator) values (42, 'Box (6)', 6, 1);
insert into ProductBar (Product, ProductUnit, Barcode) values (4, 42, '8690000000042');
insert into PendingDisp (OID, ActualDate, Company, CurrAcc, DocumentNo, GrandTotal, ShipTo, SlipNo) values ('5d150000-0000-4000-8000-000000000002', date('now', 'localtime', '-1 day'), 2, 201, 'SE-0001', 2400, 201, 'SE-0001');
insert into PendingDispItem (OID, SlipOID, Product, Quantity, Unit, UnitPrice, IsFree, Dis1) values (3, '5d150000-0000-4000-8000-000000000002', 4, 2, 42, 1000, 0, 0);
-- e-commerce: an order assigned to demo for picking in company 1, an order to deliver in company 2
insert into SrvECOrder (Oid, SlipNo, Name, Address, Neighbourhood, Region, TelNo, GrandTotal, Note, Company, AssignedTo, Status) values
  ('EC-0002', 'W-1002', 'Murat Aydin', 'Moda Cad. 41', 'Moda', 'Kadikoy', '+90 555 000 0302', 70, NULL, 1, '5f1d0c1e-7a3b-4c2d-9e8f-0a1b2c3d4e5f', 1),
  ('EC-0003', 'W-2001', 'Selin Koc', 'Kordon 80', 'Alsancak', 'Konak', '+90 555 000 0303', 360, NULL, 2, NULL, 0);
insert into SrvECOrderItem (ECOrder, Product, Quantity, ReadQuantity) values ('EC-0002', 1, 1, 0), ('EC-0002', 2, 2, 0), ('EC-0003', 4, 2, 0);
-- serials: products of types 5 and 6 are kept by serial; an extinguisher in company 2 with a serial of Ege Hardware
insert into Product (OID, Code, Name, BaseUnit, Category, Company, MinSalesQuantity, PriceUnit, RecordStatus, SalesFold, SalesUnit, SalesVATRate, SerialNoInventoryCheck, Type) values
  (5, 'T005', 'Fire extinguisher 6 kg', 51, 3, 2, 1, 51, 1, 1, 51, 20, 1, 5);
insert into ProductUnit (OID, Name, Denominator, Numerator) values (51, 'Piece', 1, 1);
insert into ProductBar (Product, ProductUnit, Barcode) values (5, 51, '8690000000051');
insert into ProductBranches (Branch, Product) values (3, 5);
insert into ProductExtra (AlternativeName, Company, Product, PriceUnit, RecordStatus, SalesUnit) values ('Extinguisher', 2, 5, 51, 1, 51);
insert into SrvSerial (SerialNo, Product, CurrAcc, IDNo, ManDate, Manufacturer, SerialState, TestDate) values ('SN-0001', 5, 201, 'ID-0001', '2025-01-01', 1, 1, '2025-02-01');
insert into SRBalance (Product, ProductUnit, SerialNo, Warehouse, Amount, Company) values (5, 51, 'SN-0001', 2, 1, 2);

-- customer notes in the visit
insert into Parameters (Code, Company, ValueType, ValueBit) values ('P0539', 1, 5, 1);

-- task data kinds: AnswerType 0 positive / 1 negative, Visibility 0 on a positive answer / 1 on a negative one / 2 always, DataType 0 text / 2 number / 3 date
insert into DutyData (OID, Duty, Visibility, Caption, DataType) values (2, 1, 1, 'Reason', 0), (3, 2, 2, 'Sent on', 3);

-- survey item kinds: Type 0 single, 1 multiple, 2 a text answer (value list), 3 one choice of a list; a survey of the main menu (Type 0, not per customer)
insert into FieldSurvey (OID, Name, GroupN, Description, ClosureType, StartDate, EndDate, Type, IsMandatory, CreatedOn, Company, DoDataSync) values
  (2, 'Field staff opinion', 'Staff', 'How the week went.', 0, date('now', 'localtime', '-1 day'), date('now', 'localtime', '+30 day') || ' 23:59', 0, 0, date('now', 'localtime', '-1 day'), 1, 0);
insert into FieldSurveyItem (OID, FieldSurvey, Description, ItemNo, IsMandatory, Type, IsPhotoRequired, MinPhotoCount, AllowSelectionFromFile, MaxPhotoCount) values
  (3, 2, 'What did customers ask for most?', 1, 1, 2, 0, 0, 0, 0), (4, 2, 'Which displays need renewing?', 2, 0, 0, 0, 0, 0, 0);
insert into FieldSurveyItemValue (OID, FieldSurvey, FieldSurveyItem, Description, Priority, IsPhotoRequired, JumpTo, HasTextValue, TextValueCaption, HasNumericValue, HasDateValue, DateValueCaption) values
  (4, 2, 4, 'Dairy fridge', 1, 0, 0, 0, NULL, 0, 1, 'By'), (5, 2, 4, 'Other', 2, 0, 0, 1, 'Which', 0, 0, NULL);

-- a data form of the main menu: Type 0, one record (AllowMultipleEnteries 0); fields Date1 (10) date, Numeric2 (2) whole number, Note1 (30) long text, required
insert into MDO (OID, Company, Title, Type, Description, IsMandatory, AllowMultipleEnteries, GPSRequiredOnSave, Priority, DoDataSync, FormType) values (2, 1, 'Daily report', 0, 'The day in short', 0, 0, 0, 2, 0, 0);
insert into MDOPr (OID, MDO, DisplayName, DataType, Field, IsRequired, MaxLength, ValueMember, DisplayMember, AllowFileSelection, AllowMultiplePicture, GridRowHeigt, VisibleIndex) values
  ('3', 2, 'Day', 3, 10, 0, 0, 0, 1, 0, 0, 0, 0), ('4', 2, 'Shops visited', 2, 2, 0, 0, 0, 1, 0, 0, 0, 1), ('5', 2, 'Summary', 6, 30, 1, 500, 0, 1, 0, 0, 0, 2);
insert into MDOVLy (OID, MDO, Property, Type, Direction, IsCardGroup, Caption, ShowCaption, ParentItem, VisibleIndex, HLayout, VLayout, CaptionLocation) values
  ('20', 2, NULL, 2, 0, 0, 'Report', 1, NULL, 0, 0, 0, 0), ('3', 2, '3', 1, 0, 0, 'Day', 1, 20, 0, 0, 0, 0), ('4', 2, '4', 1, 0, 0, 'Shops visited', 1, 20, 1, 0, 0, 0),
  ('5', 2, '5', 1, 0, 0, 'Summary', 1, 20, 2, 0, 0, 0);
insert into MDOBr (MDO, Branch) values (2, 1), (2, 2);

-- sales slips, documents and printing: P1130 an order's due date at most 60 days ahead, P0542 one-to-one
-- exchange; the document actions: P0530 orders may be deleted (02), P0531 invoices cancelled (03), P0532 waybills deleted, P0533 returns
-- cancelled, P0554 one document sent at once; P0101 the warehouse of orders, P0710 04 loading slips on invoices, P2398 a proposal chosen on the slip header;
-- P0502/P0503 the unit of an order's / an invoice's line may be changed;
-- printing: P0501 the paired printer, P0680/P0681/P0685 the designs of invoices, waybills and returns
insert into Parameters (Code, Company, ValueType, ValueInt) values ('P1130', 1, 2, 60);
insert into Parameters (Code, Company, ValueType, ValueBit) values ('P0542', 1, 5, 1), ('P0554', 1, 5, 1), ('P2398', 1, 5, 1), ('P0502', 1, 5, 1), ('P0503', 1, 5, 1);
insert into Parameters (Code, Company, ValueType, ValueStr) values ('P0530', 1, 1, '02'), ('P0531', 1, 1, '03'), ('P0532', 1, 1, '02'), ('P0533', 1, 1, '03'),
  ('P0710', 1, 1, '04'), ('P0101', 1, 1, 'W01'), ('P0501', 1, 1, 'PRINTER'), ('P0680', 1, 1, 'FAT'), ('P0681', 1, 1, 'IRS'), ('P0685', 1, 1, 'IAD');
-- a proposal of the customer on the morning route
insert into Proposal (OID, ActivityID, IsSend, IsNew, ActualDate, Summary, Description, RevisionNumber, SlipNo, Stage, Amount, Currency, ExchangeRate, CurrentAccount, ContactPerson, PaymentType, PaymentDueDay, Company, Branch, IsDeleted) values
  ('9b0c0000-0000-4000-8000-000000000002', NULL, 1, 0, date('now', 'localtime', '-2 day'), 'Cheese for the deli', 'White cheese at a better price', 1, 'PR-0002', '1', 450, 1, 1, 101, 'Ali Kaya', '1', 0, 1, 1, 0);
insert into ProposalItem (OID, Proposal, Product, Quantity, Unit, UnitPrice) values ('9b0c0000-0000-4000-8000-0000000000b1', '9b0c0000-0000-4000-8000-000000000002', 3, 5, 31, 90);
-- print designs (40 columns): the customer, the document number and date, a line a product (name, quantity, total), the grand total
insert into PrnDsgn (OID, Code, CarryForward, Company, IsPrintLogo, MaxItemOnPage, PageHeight, PageWidth, PrintLogo) values
  ('FAT', 'FAT', 0, 1, 0, 10, 16, 40, NULL), ('IRS', 'IRS', 0, 1, 0, 10, 16, 40, NULL), ('IAD', 'IAD', 0, 1, 0, 10, 16, 40, NULL);
insert into PrnDsgnItm (OID, Design, Code, X, Y, CharLength, DisplayFormat, PrintType, Alignment, Data, PrintZero)
  select d.OID || '-' || i.Code, d.OID, i.Code, i.X, i.Y, i.CharLength, i.DisplayFormat, 0, i.Alignment, NULL, 0 from PrnDsgn d,
  (select 1051 as Code, 0 as X, 1 as Y, 30 as CharLength, NULL as DisplayFormat, 0 as Alignment union all select 1201, 0, 2, 16, NULL, 0
   union all select 1202, 20, 2, 12, '{0:dd.MM.yyyy}', 0 union all select 1400, 0, 4, 1, NULL, 0 union all select 1511, 0, 0, 20, NULL, 0
   union all select 1403, 21, 0, 5, '{0:0.##}', 2 union all select 1454, 27, 0, 12, '{0:#,##0.00}', 2 union all select 1216, 27, 14, 12, '{0:#,##0.00}', 2) i;
-- the end-of-day dispatch list (P0682; the stock of the vehicle, no customer): its number and date, a line a product with its quantity
insert into Parameters (Code, Company, ValueType, ValueStr) values ('P0682', 1, 1, 'SEV');
insert into PrnDsgn (OID, Code, CarryForward, Company, IsPrintLogo, MaxItemOnPage, PageHeight, PageWidth, PrintLogo) values ('SEV', 'SEV', 0, 1, 0, 10, 16, 40, NULL);
insert into PrnDsgnItm (OID, Design, Code, X, Y, CharLength, DisplayFormat, PrintType, Alignment, Data, PrintZero) values
  ('SEV-1201', 'SEV', 1201, 0, 1, 16, NULL, 0, 0, NULL, 0), ('SEV-1202', 'SEV', 1202, 20, 1, 12, '{0:dd.MM.yyyy}', 0, 0, NULL, 0), ('SEV-1400', 'SEV', 1400, 0, 3, 1, NULL, 0, 0, NULL, 0),
  ('SEV-1511', 'SEV', 1511, 0, 0, 20, NULL, 0, 0, NULL, 0), ('SEV-1403', 'SEV', 1403, 21, 0, 8, '{0:0.##}', 0, 2, NULL, 0);

-- campaigns and discounts: a line discount type; 10% on yoghurt from 5 pieces; 2 ayran free for every 10; an optional campaign:
-- 2 cheese give 1 yoghurt free
insert into DiscountType (OID, Code, Name, IsEditable, Priority, Type) values (1, 'ISK1', 'Line discount', 1, 1, 0);
insert into Discount (OID, Code, Name, Company, DiscountPriority, EndDate, IsAllCurrAccs, IsSet, ObjectRecordType, Priority, StartDate) values
  (1, 'D01', 'Yoghurt 5+ 10%', 1, 1, date('now', 'localtime', '+30 day'), 1, 0, 0, 1, date('now', 'localtime', '-30 day')),
  (2, 'D02', 'Ayran 10 + 2 free', 1, 2, date('now', 'localtime', '+30 day'), 0, 0, 0, 2, date('now', 'localtime', '-30 day'));
insert into DisCur (CurrAcc, Discount) values (101, 2);
insert into DiscountLevels (OID, ConditionOp, Discount, GivenOp, MaxValue, MinValue, Multiplier) values (1, 1, 1, 1, 0, 5, 0), (2, 1, 2, 1, 0, 10, 1);
insert into DiscountLevelCrits (Amount, LevelOID, ObjectOID, RangeType, RangeUnit, Type) values (5, 1, 1, 0, 0, 0), (10, 2, 2, 0, 0, 0);
insert into DiscountLevelGiven (OID, Discount, DiscountType, GivenType, GivenValue, GivenMaxValue, GivenMinValue, LevelOID, MaxMultiplier, ObjectOID, ProductType, Unit) values
  (1, 1, 1, 0, 10, 0, 0, 1, 0, 1, 0, 0), (2, 2, NULL, 1, 2, 0, 0, 2, 0, 2, 0, 0);
insert into OC (OID, Code, Name, Company, DiscountType, HasSlipCriteria, MaxRepForCurrAcc, MaxRepForSlip, ObjectRecordType, Style) values (1, 'OC01', 'Cheese pack', 1, 1, 0, 0, 0, 0, 0);
insert into OCPr (DisRate, MinQty, OC, Price, Product, Unit) values (0, 2, 1, 95, 3, 31);
insert into OCLevel (GivenQty, MinQty, OC) values (1, 2, 1);
insert into OCGiven (MinQty, OC, Price, Product, Unit) values (1, 1, 0, 1, 11);

-- work orders: closure states' meanings are the order's status (100 resolved, 0 waiting, 5 an appointment: the alarm's state);
-- descriptions per state
insert into WorkOrderClosureState (OID, Name, Company, Meaning) values (3, 'Appointment', 1, 5);
insert into WorkOrderClosureStateDescription (OID, Name, Company, State) values (1, 'Part replaced', 1, 1), (2, 'Gas refilled', 1, 1),
  (3, 'Customer absent', 1, 2), (4, 'Part ordered', 1, 3);
-- proposals: the visit's proposals tile (P0558); a stage's meaning as the proposal list filters it (10 won, 11 lost)
insert into Parameters (Code, Company, ValueType, ValueBit) values ('P0558', 1, 5, 1);
-- what the app reads from every proposal (GetProposal takes them as set): no completion or dispatch yet (1900-01-01), no warranty
update Proposal set CompletionDate = '1900-01-01', DispatchDate = '1900-01-01', Dispatched = 0, WarrantyPeriodDemand = 0, WarrantyPeriod = 0, CoverageOfDemand = 0 where CompletionDate is null;
-- expenses: the safe that expenses are paid from (P1199)
insert into Parameters (Code, Company, ValueType, ValueStr) values ('P1199', 1, 1, 'K01');

-- reports and in-visit reports: Bosphorus Cafe's two open invoices as the back office's invoices (Invoice/InvoiceItem, type 10
-- sales invoice) and an open order item of it (POrderItem, in base units); ToGo: the task list (TG150), the map filter's captions
-- of the pins' categories (TG120 province, TG121 district, TG122 customer category)
insert into Invoice (OID, ActualDate, CurrAcc, Type) values (1, date('now', 'localtime', '-20 day'), 102, 10), (2, date('now', 'localtime', '-8 day'), 102, 10);
insert into InvoiceItem (InvoiceID, Product, Quantity) values (1, 1, 10), (2, 2, 24);
insert into POrderItem (CurrAcc, Product, RemainQty) values (102, 3, 5);
insert into Parameters (Code, Company, ValueType, ValueBit) values ('TG150', 1, 5, 1);
insert into Parameters (Code, Company, ValueType, ValueStr) values ('TG120', 1, 1, 'Province'), ('TG121', 1, 1, 'District'), ('TG122', 1, 1, 'Category');

-- a main-menu form with a field of every other kind the form page builds: Lookup (Lookup1 from data view 11, value OID,
-- shown Text1), LookupWithSearch (Lookup2, view 12), Toogle (Bool1), Picture (camera or file, several), Signature, CameraBarcode (Text2),
-- Phone (Text3), WebLink, Static (Text5); a second tab is a DataGrid over data view 13, a row each: its Unbound product name (StaticText1)
-- and an IntegerNumber count (Numeric1). A record of the back office gives the phone number and the static note.
insert into MDO (OID, Company, Title, Type, Description, IsMandatory, AllowMultipleEnteries, GPSRequiredOnSave, Priority, DoDataSync, FormType) values (3, 1, 'Field check', 0, 'A check of the field', 0, 1, 0, 3, 0, 0);
insert into MDOPr (OID, MDO, DisplayName, DataType, Field, IsRequired, MaxLength, DataViewID, ValueMember, DisplayMember, AllowFileSelection, AllowMultiplePicture, GridRowHeigt, VisibleIndex, FilterSQL) values
  ('21', 3, 'Shelf', 4, 40, 0, 0, 11, 0, 1, 0, 0, 0, 0, ''), ('22', 3, 'Colour', 50, 41, 0, 0, 12, 0, 1, 0, 0, 0, 1, ''), ('23', 3, 'Clean', 42, 54, 0, 0, NULL, 0, 1, 0, 0, 0, 2, ''),
  ('24', 3, 'Photos', 20, 0, 0, 0, NULL, 0, 1, 1, 1, 0, 3, ''), ('25', 3, 'Signed', 21, 0, 0, 0, NULL, 0, 1, 0, 0, 0, 4, ''), ('26', 3, 'Code', 24, 21, 0, 0, NULL, 0, 1, 0, 0, 0, 5, ''),
  ('27', 3, 'Phone', 45, 22, 0, 0, NULL, 0, 1, 0, 0, 0, 6, ''), ('28', 3, 'Link', 25, 23, 0, 0, NULL, 0, 1, 0, 0, 0, 7, ''), ('29', 3, 'Note', 30, 24, 0, 0, NULL, 0, 1, 0, 0, 0, 8, ''),
  ('30', 3, 'Stock', 5, 0, 0, 0, 13, 0, 1, 0, 0, 60, 9, '');
insert into MDOVLy (OID, MDO, Property, Type, Direction, IsCardGroup, Caption, ShowCaption, ParentItem, VisibleIndex, HLayout, VLayout, CaptionLocation) values
  ('40', 3, NULL, 2, 0, 0, 'Check', 1, NULL, 0, 0, 0, 0), ('41', 3, NULL, 2, 0, 0, 'Stock', 1, NULL, 1, 0, 0, 0),
  ('42', 3, '21', 1, 0, 0, 'Shelf', 1, 40, 0, 0, 0, 0), ('43', 3, '22', 1, 0, 0, 'Colour', 1, 40, 1, 0, 0, 0), ('44', 3, '23', 1, 0, 0, 'Clean', 1, 40, 2, 0, 0, 0),
  ('45', 3, '24', 1, 0, 0, 'Photos', 1, 40, 3, 0, 0, 0), ('46', 3, '25', 1, 0, 0, 'Signed', 1, 40, 4, 0, 0, 0), ('47', 3, '26', 1, 0, 0, 'Code', 1, 40, 5, 0, 0, 0),
  ('48', 3, '27', 1, 0, 0, 'Phone', 1, 40, 6, 0, 0, 0), ('49', 3, '28', 1, 0, 0, 'Link', 1, 40, 7, 0, 0, 0), ('50', 3, '29', 1, 0, 0, 'Note', 1, 40, 8, 0, 0, 0),
  ('51', 3, '30', 1, 0, 0, 'Stock', 1, 41, 0, 0, 0, 0);
insert into MDOPrGrd (OID, MDOPr, DisplayName, DataType, Field, IsRequired, MaxLength, DataViewID, ValueMember, DisplayMember, AllowFileSelection, IsFilterField, VisibleIndex, FilterSQL) values
  ('31', 30, 'Product', 40, 20, 0, 0, NULL, 1, 1, 0, 0, 0, ''), ('32', 30, 'Count', 2, 1, 0, 0, NULL, 0, 1, 0, 0, 1, '');
insert into MDOGrdFLayout (OID, MDOPr, Property, Type, Direction, Caption, ShowCaption, ParentItem, VisibleIndex, HLayout, VLayout, CaptionLocation) values
  ('33', 30, NULL, 5, 0, 'Row', 0, NULL, 0, 0, 0, 0), ('34', 30, '31', 1, 0, 'Product', 1, 33, 0, 0, 0, 0), ('35', 30, '32', 1, 0, 'Count', 1, 33, 1, 0, 0, 0);
insert into MDW (OID, ViewOID, Text1) values ('S1', 11, 'Top shelf'), ('S2', 11, 'Bottom shelf'), ('K1', 12, 'Red'), ('K2', 12, 'Green'), ('K3', 12, 'Blue'),
  ('P1', 13, 'Yoghurt 500 g'), ('P2', 13, 'Ayran 200 ml');
insert into MDOGrLy (MDO, Property, Section, VisibleIndex) values (3, '21', 0, 0), (3, '22', 1, 1);
insert into MDOBr (MDO, Branch) values (3, 1), (3, 2);
insert into EMDODataMaster (OID, RDate, ActivityID, IsSend, CurrAcc, MDO, Latitude, Longitude, Company, VisitID, WorkOrderPlanID) values
  ('bo-check-1', date('now', 'localtime', '-1 day'), '', 1, NULL, 3, 0, 0, 1, '', '');
insert into EMDOData (OID, Master, MDOLayoutTab, Numeric1, Numeric2, Numeric3, Numeric4, Numeric5, Numeric6, Numeric7, Numeric8, Numeric9, Numeric10, Numeric11, Numeric12,
  Bool1, Bool2, Bool3, Bool4, Bool5, Bool6, Lookup1, Text3, Text5, Company) values
  ('bo-check-1-40', 'bo-check-1', '40', 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 'S2', '02125550100', 'Checked by the back office', 1);
-- the main-menu survey's "Dairy fridge" answer asks for a photo (the survey page's camera button)
update FieldSurveyItemValue set IsPhotoRequired = 1 where OID = 4;

-- receipt printing in Demo Tools: P0440 02 the visit's "Makbuz Basım" tile (the visit's unnumbered invoices and
-- collections on one receipt; no print at a slip's save), the paired printer and the invoice design FAT for company 2;
-- a general spec code 02 (cash) that marks an invoice as paid in cash, which the visit may not be left with unpaid; cash collections
-- (P0535, P0311 their safe)
insert into Parameters (Code, Company, ValueType, ValueStr) values ('P0440', 2, 1, '02'), ('P0501', 2, 1, 'PRINTER'), ('P0680', 2, 1, 'FAT'), ('P0311', 2, 1, 'K01');
insert into Parameters (Code, Company, ValueType, ValueBit) values ('P0535', 2, 5, 1);
insert into PrnDsgn (OID, Code, CarryForward, Company, IsPrintLogo, MaxItemOnPage, PageHeight, PageWidth, PrintLogo) values ('FAT2', 'FAT', 0, 2, 0, 10, 16, 40, NULL);
insert into PrnDsgnItm (OID, Design, Code, X, Y, CharLength, DisplayFormat, PrintType, Alignment, Data, PrintZero)
  select 'FAT2-' || Code, 'FAT2', Code, X, Y, CharLength, DisplayFormat, PrintType, Alignment, Data, PrintZero from PrnDsgnItm where Design = 'FAT';
insert into SpecCode (OID, Code, Name, Company, Type) values (2, '02', 'Cash', 2, 4);
-- the hammer's box of 6 has its own price in Demo Tools
insert into ProductPrice (Company, IsVATInc, Price, Product, Unit, OptPrice1, OptPrice2, OptPrice3) values (2, 0, 1000, 4, 42, 0, 0, 0);
-- the country and provinces that the customers name (the app matches a customer's Country/Province by Name and sends back the OID)
insert into Country (OID, Code, Name) values ('TR', 'TR', 'TR');
insert into Province (OID, Code, Name, Country) values ('34', '34', '34', 'TR'), ('35', '35', '35', 'TR');
-- serial stock in Demo Foods (the report "Ambar Durumu(Seri No)")
insert into SRBalance (Product, ProductUnit, SerialNo, Warehouse, Amount, Company) values (3, 31, 'SN-0101', 1, 1, 1);
