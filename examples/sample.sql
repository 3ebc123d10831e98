-- Sample documents of period 1: two purchases of matter 1, a sale, its return and a later sale.
insert into tMaster (x_, xPeriod_, xKind, xDepot_) values (1, 1, 1, 1), (2, 1, 1, 1), (3, 1, 2, 1), (4, 1, 4, 1), (5, 1, 2, 1)
insert into tDetails (x_, xMaster_, xMatter_, xAmount, xPrice) values (1, 1, 1, 10, 100), (2, 2, 1, 10, 120), (3, 3, 1, 15, 130), (4, 4, 1, 3, 0), (5, 5, 1, 6, 140)
insert into tRetSell (xRetSellMatterFlow_, xSellMatterFlow_) values (4, 3)
GO
