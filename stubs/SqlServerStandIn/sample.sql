-- Sample database for the SQL Server stand-in and the example (see README.md).
CREATE TABLE Customers (Id int, Name nvarchar(40), City nvarchar(40), Joined datetime)
GO
INSERT INTO Customers VALUES (1, 'Ada', 'London', '2020-01-15'), (2, 'Linus', 'Helsinki', '2021-06-01')
GO
CREATE PROCEDURE AddCustomer @Id int, @Name nvarchar(40), @City nvarchar(40) = 'Unknown' AS
INSERT INTO Customers VALUES (@Id, @Name, @City, datetime('now'));
SELECT Id, Name, City FROM Customers WHERE Id = @Id
GO
CREATE PROCEDURE CustomerReport @City nvarchar(40), @Count int OUTPUT AS
SELECT Id, Name, Joined FROM Customers WHERE City = @City;
SELECT City, COUNT(*) AS Customers FROM Customers GROUP BY City
GO
