CREATE TABLE Trades (TradeId bigint NOT NULL PRIMARY KEY, Trader nvarchar(50) NULL, Price decimal(18,4) NULL)
