-- The Accounting database: documents, a period's stock flow, FIFO slices, balances and serials.
create table dbo.tMaster (x_ int primary key, xPeriod_ int, xKind int, xDepot_ int)
create table dbo.tDetails (x_ bigint primary key, xMaster_ int, xMatter_ int, xAmount real, xPrice bigint)
create table dbo.tMatterFlow (x_ bigint primary key, xPeriod_ int, xMaster_ int, xDetails_ bigint, xMatter_ int, xDepot_ int,
    xType int, xAmount real, xPrice bigint, xAveragePrice bigint)
create table dbo.tRetSell (xRetSellMatterFlow_ bigint, xSellMatterFlow_ bigint)
create table dbo.tMatterFlowFifo (xMatterFlow_ bigint, xRow int, xFifoAmount real, xFifoPrice bigint)
create table dbo.tInventory (xPeriod_ int, xMatter_ int, xDepot_ int, xAmount real)
create table dbo.tMatterSerial (xSerial nvarchar(50), xMatter_ int)
create table dbo.tMatterSerialFlow (x_ int primary key, xSerial nvarchar(50), xMatter_ int, xMaster_ int, xDetails_ bigint)
GO
-- Rebuilds the period's flow rows from the documents (-2: all); the FIFO and inventory flags are the caller's.
create procedure dbo.spCalcMatterFlow @xPeriod_ int, @xMatter_ int, @xDepot_ int, @xMaster_ int, @xKind int, @xCalcKind int, @xCalcFifo int, @xCalcInventory int
as
delete from tMatterFlowFifo where xMatterFlow_ not in (select x_ from tMatterFlow)
insert into tMatterFlow (x_, xPeriod_, xMaster_, xDetails_, xMatter_, xDepot_, xType, xAmount, xPrice, xAveragePrice)
select d.x_, m.xPeriod_, m.x_, d.x_, d.xMatter_, m.xDepot_, m.xKind, d.xAmount, d.xPrice,
    coalesce((select cast(sum(pd.xAmount * pd.xPrice) / sum(pd.xAmount) as bigint) from tDetails pd inner join tMaster pm on pm.x_ = pd.xMaster_
        where pd.xMatter_ = d.xMatter_ and pm.xPeriod_ < m.xPeriod_ and pm.xKind in (1, 4, 7, 9)), 0)
from tDetails d inner join tMaster m on m.x_ = d.xMaster_
where m.xPeriod_ = @xPeriod_ and (@xMatter_ = -2 or d.xMatter_ = @xMatter_) and (@xDepot_ = -2 or m.xDepot_ = @xDepot_)
    and (@xMaster_ = -2 or m.x_ = @xMaster_) and (@xKind = -2 or m.xKind = @xKind)
GO
-- Replaces the period's balances per matter and depot: inputs (1, 4, 7, 9) less outputs (2, 3, 8).
create procedure dbo.spCalcMatterInventory @xPeriod_ int, @xMatter_ int, @xDepot_ int, @xCalcKind int
as
delete from tInventory where xPeriod_ = @xPeriod_ and (@xMatter_ = -2 or xMatter_ = @xMatter_) and (@xDepot_ = -2 or xDepot_ = @xDepot_)
insert into tInventory (xPeriod_, xMatter_, xDepot_, xAmount)
select m.xPeriod_, d.xMatter_, m.xDepot_, sum(case when m.xKind in (1, 4, 7, 9) then d.xAmount else -d.xAmount end)
from tDetails d inner join tMaster m on m.x_ = d.xMaster_
where m.xPeriod_ = @xPeriod_ and m.xKind in (1, 2, 3, 4, 7, 8, 9) and (@xMatter_ = -2 or d.xMatter_ = @xMatter_) and (@xDepot_ = -2 or m.xDepot_ = @xDepot_)
group by m.xPeriod_, d.xMatter_, m.xDepot_
GO
