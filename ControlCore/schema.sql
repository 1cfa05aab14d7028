-- MySQL schema of the control core: the tables and columns its SQL uses.
CREATE TABLE IF NOT EXISTS `users` (
  `id` INT AUTO_INCREMENT PRIMARY KEY,
  `username` VARCHAR(64) NOT NULL UNIQUE,
  `password` VARCHAR(255) NOT NULL,
  `realname` VARCHAR(255),
  `email` VARCHAR(255),
  `homepage` VARCHAR(255),
  `idinfo` VARCHAR(255),
  `status` VARCHAR(64),
  `grade` INT NOT NULL DEFAULT 0,
  `userlevel` INT NOT NULL DEFAULT 0,
  `domains` INT NOT NULL DEFAULT 0,
  `created_on` DATETIME
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `domains` (
  `id` INT AUTO_INCREMENT PRIMARY KEY,
  `username` VARCHAR(64) NOT NULL,
  `domain` VARCHAR(255) NOT NULL UNIQUE,
  `records` INT NOT NULL DEFAULT 0,
  `state` INT NOT NULL DEFAULT 1,
  `grade` INT NOT NULL DEFAULT 1,
  `created_on` DATETIME
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `config` (
  `key` VARCHAR(64) PRIMARY KEY,
  `value` TEXT
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `messages` (
  `id` INT AUTO_INCREMENT PRIMARY KEY,
  `type` VARCHAR(64),
  `from` VARCHAR(255),
  `title` VARCHAR(255),
  `subtype` VARCHAR(64),
  `content` TEXT,
  `level` INT,
  `date` DATETIME
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS `netmarks` (
  `id` INT AUTO_INCREMENT PRIMARY KEY,
  `notename` VARCHAR(255),
  `netmark` VARCHAR(64),
  `grade` INT NOT NULL DEFAULT 0,
  `state` INT NOT NULL DEFAULT 0
) DEFAULT CHARSET=utf8mb4;
